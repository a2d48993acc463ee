/*
 * Installs and removes Windows software on the agent machine. It either downloads an installer
 * over HTTP or runs one from a network path, picks silent command-line arguments, closes processes
 * and services that may hold files open, and then runs msiexec, the installer itself or pnputil
 * for driver packages. Silent arguments come from a chain of file-name rules, version-resource
 * metadata and an ASCII scan of the installer's bytes. Installer and uninstaller runs go through
 * RunProcessAsync, which resolves msiexec to System32, captures output and kills the process tree
 * after ten minutes. Results come back as a (Success, Message) tuple, and progress is reported
 * through an optional callback as a stage name plus a percentage.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Yazılım kurulumu/kaldırma servisi — EXE ve MSI desteği
/// </summary>
public sealed class SoftwareInstallerService
{
    /// <summary>
    /// Agent'ın indirmede kullandığı dizin (agent dizini altındaki Downloads).
    /// </summary>
    public static string IndirmeKlasoru => System.IO.Path.Combine(AppContext.BaseDirectory, "Downloads");

    /// <summary>
    /// Depoda 32 haneli hex önek + "_" ile saklanan dosya adından özgün adı çıkarır.
    /// </summary>
    public static string OzgunAd(string depoAdi)
    {
        // A null input becomes an empty name instead of throwing, and GetFileName keeps only the
        // last path segment, so a stored path reduces to its file name.
        var ad = System.IO.Path.GetFileName(depoAdi ?? "");
        // The prefix is stripped only when exactly 32 hex characters are followed by '_' and at
        // least one more character. "0123456789abcdef0123456789abcdef_setup.exe" returns
        // "setup.exe", while a name with a non-hex character in the prefix comes back unchanged.
        if (ad.Length > 33 && ad[32] == '_' && ad[..32].All(Uri.IsHexDigit))
            return ad[33..];
        return ad;
    }

    /// <summary>Kurulum kuyruğuna dosya olarak yazılan istek; SYSTEM agent'ı işler.</summary>
    public sealed class InstallQueueRequest
    {
        /// <summary>
        /// The request file body is this object serialized. The defaults keep every string
        /// non-null, so a request that sets only a few properties still serializes with empty
        /// values.
        /// </summary>
        public string Action { get; set; } = "install";
        public string Source { get; set; } = "";
        public string FileName { get; set; } = "";
        public string SilentArgs { get; set; } = "";
        public string InstallerType { get; set; } = "";
        public string UninstallString { get; set; } = "";
        public string LogName { get; set; } = "";
        public string ServiceName { get; set; } = "";
        public string ServiceCommand { get; set; } = "";
    }
    /// <summary>
    /// Read back from the result file written by the processing side. Success selects the final
    /// "Completed" or "Failed" progress stage in TryInstallViaQueueAsync.
    /// </summary>
    public sealed class InstallQueueResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
    }
    /// <summary>
    /// Sits under the machine-wide application-data folder rather than the agent directory, so any
    /// process on the machine can watch the same folder. The constructor creates it up front.
    /// </summary>
    public static readonly string QueueDir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "MerkezKontrol", "InstallQueue");
    /// <summary>
    /// Case-insensitive names let result files written with any property casing bind to
    /// InstallQueueResult; non-indented output keeps each request compact.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true, WriteIndented = false
    };

    /// <summary>
    /// Hands a request to the queue and waits for its result. It returns null when the request is
    /// never picked up, when about ten minutes pass without a usable result, or when any exception
    /// occurs. A non-null tuple carries the processor's own success flag and message, so null means
    /// no result was obtained at all, which differs from a result whose Ok is false.
    /// </summary>
    private static async Task<(bool Ok, string? Msg)?> TryInstallViaQueueAsync(
        InstallQueueRequest request, Action<string, int>? onProgress)
    {
        try
        {
            // Created again here in case the folder was removed after construction; the call does
            // nothing when the folder already exists.
            Directory.CreateDirectory(QueueDir);
            // The "N" format gives 32 hex digits without dashes. Both file names share this id, so
            // the processor can pair a request with its result.
            var id = Guid.NewGuid().ToString("N");
            var requestFile = System.IO.Path.Combine(QueueDir, id + ".request.json");
            var resultFile = System.IO.Path.Combine(QueueDir, id + ".result.json");
            // The request file is written before any waiting starts, and its disappearance is the
            // only pickup signal the loop watches for.
            await File.WriteAllTextAsync(requestFile, JsonSerializer.Serialize(request, JsonOpts));
            onProgress?.Invoke("Kuyrukta", 10);

            // İşleyen taraf isteği alınca request dosyasını siler; ardından sonuç dosyası beklenir.
            var pickedUp = false;
            // One-second steps for 600 rounds bound the whole wait at about ten minutes, with
            // pickup and processing counted together.
            for (var i = 0; i < 600; i++)   // ≤ 10 dk
            {
                await Task.Delay(1000);
                // Pickup is detected once, on the first round where the request file has vanished,
                // and is reported as stage "Installing" at 20 percent.
                if (!pickedUp && !File.Exists(requestFile))
                {
                    pickedUp = true;
                    onProgress?.Invoke("Installing", 20);
                }
                // Hiç alınmadı (~30 sn) → kuyruğu bırak
                if (!pickedUp && i > 30)
                {
                    // The deadline is counted in rounds: i > 30 first holds on the 32nd round,
                    // about 32 seconds after writing. The request is removed so it is not
                    // processed after this method has given up, and null tells the caller nothing
                    // ran.
                    try { File.Delete(requestFile); } catch { }
                    return null;
                }
                // This check does not depend on pickedUp, so a result that appears within the same
                // second as pickup is still read on this round.
                if (File.Exists(resultFile))
                {
                    // The short pause gives the writer time to finish the file. If the read or
                    // parse still fails, the empty catch lets the loop try again on the next
                    // round.
                    await Task.Delay(200);
                    try
                    {
                        var json = await File.ReadAllTextAsync(resultFile);
                        var result = JsonSerializer.Deserialize<InstallQueueResult>(json, JsonOpts);
                        // Both files are removed once a result has been read. The request delete
                        // also covers a processor that wrote its result without removing the
                        // request.
                        try { File.Delete(requestFile); } catch { }
                        try { File.Delete(resultFile); } catch { }
                        // A result file holding the JSON literal null deserializes to null after
                        // both files are already deleted, so the loop keeps waiting until the
                        // round limit and then returns null.
                        if (result != null)
                        {
                            onProgress?.Invoke(result.Success ? "Completed" : "Failed", 100);
                            return (result.Success, result.Message);
                        }
                    }
                    catch { }
                }
            }
            // Reached after 600 rounds with no usable result. The request is deleted in case it
            // was never consumed.
            try { File.Delete(requestFile); } catch { }
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The three public entry points forward straight to their Direct variants, with the same
    /// arguments and result.
    /// </summary>
    public async Task<(bool Success, string Message)> DownloadAndInstallAsync(
        string downloadUrl, string fileName, string silentArgs, string installerType,
        Action<string, int>? onProgress = null)
    {
        return await DownloadAndInstallDirectAsync(downloadUrl, fileName, silentArgs, installerType, onProgress);
    }

    public async Task<(bool Success, string Message)> InstallFromNetworkAsync(
        string networkPath, string silentArgs, string installerType,
        Action<string, int>? onProgress = null)
    {
        return await InstallFromNetworkDirectAsync(networkPath, silentArgs, installerType, onProgress);
    }

    public async Task<(bool Success, string Message)> UninstallAsync(
        string uninstallString, Action<string, int>? onProgress = null)
    {
        return await UninstallDirectAsync(uninstallString, onProgress);
    }

    /// <summary>
    /// Set once by the constructor to the Downloads folder beside the agent binaries, which is the
    /// same path IndirmeKlasoru reports.
    /// </summary>
    private readonly string _downloadDir;

    /// <summary>
    /// Creating both folders here means the download and queue steps can write into them without
    /// their own existence checks.
    /// </summary>
    public SoftwareInstallerService()
    {
        _downloadDir = System.IO.Path.Combine(AppContext.BaseDirectory, "Downloads");
        Directory.CreateDirectory(_downloadDir);
        Directory.CreateDirectory(QueueDir);
    }

    /// <summary>
    /// URL'den indir ve kur
    /// </summary>
    public async Task<(bool Success, string Message)> DownloadAndInstallDirectAsync(
        string downloadUrl, string fileName, string silentArgs, string installerType,
        Action<string, int>? onProgress = null)
    {
        // The stored name is reduced to its original file name before the local path is built. The
        // downloaded file therefore keeps the extension and name that EnsureEffectiveSilentArgs
        // and the name rules look at, and it lands directly in _downloadDir.
        fileName = OzgunAd(fileName);
        // filePath is computed before the try so the catch can delete a partial or finished
        // download.
        var filePath = System.IO.Path.Combine(_downloadDir, fileName);

        try
        {
            // 1. İndir
            onProgress?.Invoke("Downloading", 10);
            // The client is created by AgentTlsPolicy and disposed when the method leaves; only
            // its timeout is changed here.
            using var client = AgentTlsPolicy.CreateClient();
            // Büyük kurulum dosyaları için zaman aşımı yok — indirme hareket ettiği
            // sürece devam eder
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // to disk in chunks instead of being buffered in memory. EnsureSuccessStatusCode turns
            // a non-2xx status into an exception for the outer catch.
            using var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // A missing Content-Length becomes 0, which turns off both the percentage updates and
            // the completeness check after the loop.
            var beklenen = response.Content.Headers.ContentLength ?? 0L;
            var yazilan = 0L;
            using (var kaynak = await response.Content.ReadAsStreamAsync())
            using (var fs = File.Create(filePath))
            {
                // Hareketsiz indirme (sunucu/ağ sessizce takıldı) için ilerleme izlenir
                var sonBildirim = DateTime.UtcNow;
                // Reads use 256 KB chunks. Each read races its own ten-minute delay, so the limit
                // applies to silence between chunks, not to the total download time.
                var tampon = new byte[256 * 1024];
                var sonYuzde = 10;
                while (true)
                {
                    // AsTask turns the ValueTask into a Task so it can be passed to Task.WhenAny
                    // alongside the delay.
                    var okumaIsi = kaynak.ReadAsync(tampon.AsMemory()).AsTask();
                    var zaman = await Task.WhenAny(okumaIsi, Task.Delay(TimeSpan.FromMinutes(10)));
                    // WhenAny returns whichever task finished first. If that is the delay, which
                    // is a plain Task rather than Task<int>, no data arrived for ten minutes. The
                    // IOException then carries the megabytes already written to the outer catch,
                    // which deletes the partial file.
                    if (zaman is not Task<int>)
                        throw new IOException($"Indirme durdu: 10 dakikadir veri gelmiyor ({yazilan / (1024 * 1024)} MB indirildi).");
                    var okunan = await okumaIsi;
                    // A read of zero bytes marks the end of the response body.
                    if (okunan <= 0) break;
                    await fs.WriteAsync(tampon.AsMemory(0, okunan));
                    yazilan += okunan;
                    sonBildirim = DateTime.UtcNow;

                    if (beklenen > 0)
                    {
                        // Download progress spans 10 to 45 percent. Halfway through a 200 MB file
                        // gives 10 + 100×35/200 = 27. The callback fires only when the
                        // whole-number percentage rises, which limits it to about 35 calls.
                        var yuzde = 10 + (int)((long)yazilan * 35 / beklenen);
                        if (yuzde > sonYuzde) { sonYuzde = yuzde; onProgress?.Invoke("Downloading", yuzde); }
                    }
                }
            }
            // Yarım indirme kurulmaz
            if (beklenen > 0 && yazilan != beklenen)
            {
                // Reached when the server announced a length and the byte count differs from it.
                // The file is removed, and the sizes are reported using integer division by 1 MB,
                // so 150.7 MB shows as 150.
                try { File.Delete(filePath); } catch { }
                onProgress?.Invoke("Failed", 100);
                return (false, $"Indirme yarim kaldi: {yazilan / (1024 * 1024)} MB / {beklenen / (1024 * 1024)} MB");
            }
            Console.WriteLine($"[INSTALLER] Indirildi: {yazilan / (1024 * 1024)} MB -> {filePath}");

            // Once the download is verified, progress jumps to 50; silent arguments are then
            // resolved and related processes closed, in that order, before the installer runs.
            onProgress?.Invoke("Installing", 50);

            // Silent args boşsa dosya türüne göre otomatik tespit et
            silentArgs = EnsureEffectiveSilentArgs(filePath, silentArgs);

            // Kurulum öncesi süreçleri kapat (engine-aware)
            KillRelatedProcessesBeforeInstall(fileName);

            // 3. Kur
            int exitCode;
            string output;

            // The branch follows the caller's installerType, compared case-insensitively, whereas
            // EnsureEffectiveSilentArgs looked at the file extension. An unknown type takes the
            // last branch and is reported with exit code -1 without running anything, and the
            // downloaded file is still deleted afterwards.
            if (installerType.Equals("MSI", StringComparison.OrdinalIgnoreCase))
            {
                // Eski MSI kurulumunu kaldır (downgrade/upgrade çatışmasını önle)
                await RemoveExistingMsiBeforeInstall(filePath, fileName);

                // MSI sessiz kurulum parametrelerini doğrula
                var msiArgs = EnsureMsiSilentArgs(silentArgs, fileName);
                // The verbose log goes to the temp folder and is named from the package's base
                // name and the local time. msiexec receives the download folder as its working
                // directory.
                var logPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"MK_MSI_{System.IO.Path.GetFileNameWithoutExtension(fileName)}_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                (exitCode, output) = await RunProcessAsync("msiexec.exe", $"/i \"{filePath}\" {msiArgs} /norestart /l*v \"{logPath}\"", System.IO.Path.GetDirectoryName(filePath));
                // MSI hata detayı logda — son satırları çıktıya ekle
                if (exitCode != 0 && exitCode != 3010 && exitCode != 1641)
                {
                    // Only non-success codes pull in the log; 0, 3010 and 1641 skip this step. The
                    // last 50 lines are appended to output, which ends up in the failure message.
                    var msiLog = ReadLogTail(logPath, 50);
                    if (!string.IsNullOrEmpty(msiLog))
                        output += "\n--- MSI LOG (son 50 satır) ---\n" + msiLog;
                }
            }
            else if (installerType.Equals("EXE", StringComparison.OrdinalIgnoreCase))
            {
                (exitCode, output) = await RunProcessAsync(filePath, silentArgs);
            }
            else if (installerType.Equals("DRIVER", StringComparison.OrdinalIgnoreCase))
            {
                // Sürücü paketi (ZIP veya doğrudan INF) → pnputil ile sessiz kurulum
                (exitCode, output) = await SurucuKurAsync(filePath);
            }
            else
            {
                // -1 is outside the success set below, so an unsupported type always produces a
                // failure tuple carrying this text.
                exitCode = -1;
                output = "Desteklenmeyen yükleyici tipi: " + installerType;
            }

            onProgress?.Invoke(exitCode == 0 ? "Completed" : "Failed", 100);

            // 4. Temizlik — başarılı VEYA başarısız olsa da kurulum dosyasını her zaman sil
            try { File.Delete(filePath); } catch { }
            // 0 is a plain success. 3010 and 1641 also count as success but select the
            // restart-needed message. Every other code, including -1 from a timeout or an
            // unsupported type, becomes a failure carrying the code and the captured output.
            var success = exitCode == 0 || exitCode == 3010 || exitCode == 1641;
            return success
                ? (true, exitCode == 0 ? "Kurulum başarılı" : "Kurulum başarılı (yeniden başlatma gerekli)")
                : (false, $"Kurulum başarısız (kod: {exitCode}): {output}");
        }
        catch (Exception ex)
        {
            // Any exception from the download, file I/O or process start lands here. The message
            // text is built by HataCevirici.Turkce, and the installer file is removed whether or
            // not it was complete.
            onProgress?.Invoke("Failed", 100);
            // Başarısız olsa da indirilen dosyayı temizle
            try { File.Delete(filePath); } catch { }
            return (false, "Hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex));
        }
    }

    /// <summary>
    /// Ağ paylaşımından kur
    /// </summary>
    public async Task<(bool Success, string Message)> InstallFromNetworkDirectAsync(
        string networkPath, string silentArgs, string installerType,
        Action<string, int>? onProgress = null)
    {
        // The installer runs directly from the given path without being copied, so nothing is
        // deleted afterwards, unlike the download route.
        try
        {
            // Extension-based detection runs only for an empty or whitespace type: .msi and .msp
            // become "MSI", and everything else becomes "EXE".
            if (string.IsNullOrWhiteSpace(installerType))
            {
                installerType = DetectInstallerType(networkPath);
            }

            // Silent args boşsa dosya türüne göre otomatik tespit et
            silentArgs = EnsureEffectiveSilentArgs(networkPath, silentArgs);

            // Kurulum öncesi ilgili süreçleri kapat (engine-aware)
            var netFileName = System.IO.Path.GetFileName(networkPath);
            // The kill map is matched against the file name alone, so the share's folder names
            // play no part.
            KillRelatedProcessesBeforeInstall(netFileName);

            // Progress starts at 30 here because there is no download phase.
            onProgress?.Invoke("Installing", 30);

            int exitCode;
            string output;

            // Same MSI handling as the download route: remove any installed copy with the same
            // ProductCode, complete the argument set, log verbosely and attach the log tail on
            // failure. msiexec reads the package straight from the network path.
            if (installerType.Equals("MSI", StringComparison.OrdinalIgnoreCase))
            {
                // Eski MSI kurulumunu kaldır (downgrade/upgrade çatışmasını önle)
                await RemoveExistingMsiBeforeInstall(networkPath, netFileName);

                var msiArgs = EnsureMsiSilentArgs(silentArgs, netFileName);
                // The share folder is passed as the working directory. RunProcessAsync replaces a
                // UNC folder with the executable's own folder, which for msiexec is System32.
                var logPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"MK_MSI_{System.IO.Path.GetFileNameWithoutExtension(netFileName)}_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                (exitCode, output) = await RunProcessAsync("msiexec.exe", $"/i \"{networkPath}\" {msiArgs} /norestart /l*v \"{logPath}\"", System.IO.Path.GetDirectoryName(networkPath));
                if (exitCode != 0 && exitCode != 3010 && exitCode != 1641)
                {
                    var msiLog = ReadLogTail(logPath, 50);
                    if (!string.IsNullOrEmpty(msiLog))
                        output += "\n--- MSI LOG (son 50 satır) ---\n" + msiLog;
                }
            }
            else
            {
                (exitCode, output) = await RunProcessAsync(networkPath, silentArgs);
            }

            onProgress?.Invoke(exitCode == 0 ? "Completed" : "Failed", 100);
            // Same success set as the download route: 0, 3010 and 1641.
            var success = exitCode == 0 || exitCode == 3010 || exitCode == 1641;
            return success
                ? (true, exitCode == 0 ? "Kurulum başarılı" : "Kurulum başarılı (yeniden başlatma gerekli)")
                : (false, $"Kurulum başarısız (kod: {exitCode}): {output}");
        }
        catch (Exception ex)
        {
            onProgress?.Invoke("Failed", 100);
            return (false, "Hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex));
        }
    }
    /// <summary>
    /// Yazılımı kaldır
    /// </summary>
    public async Task<(bool Success, string Message)> UninstallDirectAsync(
        string uninstallString, Action<string, int>? onProgress = null)
    {
        // Uninstalling runs in stages. It stops processes and services from the program's folder,
        // splits the registry-style command string into an executable and arguments, forces a
        // silent mode, runs the command, and retries once if the file is locked.
        try
        {
            onProgress?.Invoke("Stopping", 10);

            // Çalışan ilgili işlemleri durdur (dosya kilitlenmesini önle)
            StopRelatedProcesses(uninstallString);

            onProgress?.Invoke("Uninstalling", 30);

            string fileName;
            string args;

            // Both Contains calls ignore case, so either one catches any casing of "msiexec". Such
            // strings are rebuilt as a msiexec.exe call whatever path they named.
            if (uninstallString.Contains("MsiExec", StringComparison.OrdinalIgnoreCase) ||
                uninstallString.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
            {
                fileName = "msiexec.exe";
                // Everything after the first "msiexec.exe" becomes the argument text. For
                // "MsiExec.exe /I{GUID}", msiIdx is 0 and kalan is " /I{GUID}". If the executable
                // name was quoted, the closing quote that follows it is dropped.
                var msiIdx = uninstallString.IndexOf("msiexec.exe", StringComparison.OrdinalIgnoreCase);
                var kalan = msiIdx >= 0 ? uninstallString[(msiIdx + "msiexec.exe".Length)..] : uninstallString;
                if (msiIdx >= 0 && kalan.StartsWith('"')) kalan = kalan[1..];
                // Any leftover executable names are removed and whitespace trimmed; in the
                // example, args is now "/I{GUID}".
                args = kalan
                    .Replace("MsiExec.exe", "", StringComparison.OrdinalIgnoreCase)
                    .Replace("msiexec.exe", "", StringComparison.OrdinalIgnoreCase)
                    .Trim();

                // An install switch becomes a remove switch, so "/I{GUID}" turns into "/X{GUID}".
                // The test ignores case, but each Replace matches only its exact casing, which is
                // why "/I" and "/i" are replaced separately.
                if (args.Contains("/I", StringComparison.OrdinalIgnoreCase))
                {
                    args = args.Replace("/I", "/X").Replace("/i", "/X");
                }
                // Quiet mode and no-restart are appended only when missing, so the example ends as
                // "/X{GUID} /quiet /norestart".
                if (!args.Contains("/quiet", StringComparison.OrdinalIgnoreCase) &&
                    !args.Contains("/qn", StringComparison.OrdinalIgnoreCase))
                {
                    args += " /quiet";
                }
                if (!args.Contains("/norestart", StringComparison.OrdinalIgnoreCase))
                {
                    args += " /norestart";
                }
            }
            else
            {
                var trimmed = uninstallString.Trim();
                if (trimmed.StartsWith('"'))
                {
                    // Quoted path: "C:\...\unins000.exe" /VERYSILENT ...
                    var closingQuote = trimmed.IndexOf('"', 1);
                    if (closingQuote > 0)
                    {
                        fileName = trimmed[1..closingQuote];
                        args = trimmed[(closingQuote + 1)..].Trim();
                    }
                    else
                    {
                        fileName = trimmed.Trim('"');
                        args = "";
                    }
                }
                else
                {
                    // Unquoted path — find where .exe ends, rest is arguments
                    var exeIdx = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    if (exeIdx > 0)
                    {
                        fileName = trimmed[..(exeIdx + 4)];
                        args = trimmed[(exeIdx + 4)..].Trim();
                    }
                    else
                    {
                        // No .exe found (e.g. .msi without quotes)
                        var spaceIdx = trimmed.IndexOf(' ');
                        // With no ".exe" at all, the first space separates path from arguments; a
                        // string without spaces is used whole.
                        if (spaceIdx > 0)
                        {
                            fileName = trimmed[..spaceIdx];
                            args = trimmed[(spaceIdx + 1)..];
                        }
                        else
                        {
                            fileName = trimmed;
                            args = "";
                        }
                    }
                }

                // Sessiz argümanları ekle (yoksa GUI açılır)
                var hasSilentArgs = args.Contains("/S", StringComparison.Ordinal) ||
                                    args.Contains("/s ", StringComparison.Ordinal) ||
                                    args.Contains("/silent", StringComparison.OrdinalIgnoreCase) ||
                                    args.Contains("/quiet", StringComparison.OrdinalIgnoreCase) ||
                                    args.Contains("/VERYSILENT", StringComparison.OrdinalIgnoreCase) ||
                                    args.Contains("--silent", StringComparison.OrdinalIgnoreCase) ||
                                    args.Contains("/qn", StringComparison.OrdinalIgnoreCase);
                // The silence test is a substring check. "/S" is compared case-sensitively, so
                // "/SILENT" and "/SP-" also count, while "/s " needs a trailing space. When
                // nothing matches, the quiet flags of several installer families are appended
                // together, because the uninstaller's kind is not known at this point.
                if (!hasSilentArgs)
                {
                    args += " /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /S /quiet";
                }
            }

            // Only a local executable is checked; msiexec.exe is resolved later by RunProcessAsync
            // to System32. A missing uninstaller returns failure without starting anything.
            if (!File.Exists(fileName) && !fileName.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase))
            {
                onProgress?.Invoke("Failed", 100);
                return (false, "Dosya bulunamadı: " + fileName);
            }

            // Takılan kaldırıcılar RunProcessAsync içinde 10 dk zaman aşımıyla sonlanır
            var (code, outStr) = await RunProcessAsync(fileName, args);

            // MSI hata 32 = "Dosya başka bir işlem tarafından kullanılıyor" — yeniden dene
            if (code == 32 || (code != 0 && outStr.Contains("32", StringComparison.Ordinal) &&
                outStr.Contains("process", StringComparison.OrdinalIgnoreCase)))
            {
                // Error 32 is recognised either as the exit code itself or, for other nonzero
                // codes, as output containing both "32" and "process". The retry stops related
                // processes again, waits two seconds and runs the same command once more, and its
                // result replaces the first.
                Console.WriteLine("[UNINSTALL] Dosya kilitli (hata 32), tekrar deneniyor...");
                onProgress?.Invoke("Retrying", 50);
                StopRelatedProcesses(uninstallString);
                Thread.Sleep(2000);
                (code, outStr) = await RunProcessAsync(fileName, args);
            }

            // 1605 = ürün zaten kaldırılmış — istenen sonuç (idempotent)
            if (code == 0 || code == 1605 || code == 3010)
            {
                // 3010 selects the restart-needed message; 0 and 1605 report a plain success.
                onProgress?.Invoke("Completed", 100);
                return code == 3010
                    ? (true, "Kaldırma başarılı (yeniden başlatma gerekli)")
                    : (true, "Kaldırma başarılı");
            }
            else
            {
                onProgress?.Invoke("Failed", 100);
                // Known codes get a fixed explanation. Any other code falls back to the
                // uninstaller's captured output, which is stderr when it has text and stdout
                // otherwise.
                var hataAciklama = code switch
                {
                    1603 => "Kurulum sırasında hata (dosya kullanımda olabilir)",
                    1618 => "Başka bir kurulum/kaldırma işlemi devam ediyor",
                    32 => "Dosya başka bir işlem tarafından kullanılıyor — uygulamayı manuel kapatıp tekrar deneyin",
                    unchecked((int)0x8004069B) => "UWP/Store uygulaması — manuel kaldırma gerekebilir",
                    _ => outStr
                };
                return (false, $"Kaldırma başarısız (kod: {code}): {hataAciklama}");
            }
        }
        catch (Exception ex)
        {
            onProgress?.Invoke("Failed", 100);
            return (false, "Hata: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex));
        }
    }

    /// <summary>
    /// Kurulum işlemi öncesi çalışan ilgili süreçleri ve servisleri kapatır.
    /// Engine-aware: Google Chrome, Firefox, Edge gibi uygulamalar güncelleme
    /// servislerini bırakır ve süreçler dosyaları kilitli tutabilir.
    /// </summary>
    private static void KillRelatedProcessesBeforeInstall(string fileName)
    {
        // Matching is by substring on the lowercased base name, so "vlc-setup.exe" gives
        // "vlc-setup", which contains the "vlc" key. Several keys can match one name, and their
        // process lists are merged into a case-insensitive set, so duplicates collapse.
        var baseName = System.IO.Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant();

        var processesToKill = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var servicesToStop = new List<string>();

        // Every key is tested, not just the first hit. A matched key's services are added only if
        // that key also appears in the service map.
        foreach (var (key, procs) in _preInstallKillMap)
        {
            if (baseName.Contains(key, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var p in procs) processesToKill.Add(p);
                if (_preInstallServiceMap.TryGetValue(key, out var svcs))
                    servicesToStop.AddRange(svcs);
            }
        }

        // With no matching key, the method returns before the special cleanup, the service stops
        // and the one-second wait. Every service-map key also has a kill-map entry, so this early
        // return never skips a service.
        if (processesToKill.Count == 0) return;

        Console.WriteLine($"[PRE-INSTALL] {fileName} için ilgili süreçler kapatılıyor: {string.Join(", ", processesToKill)}");

        // Chrome özel: silent mod "already installed" döndürüp sessizce çıkabiliyor —
        // önce mevcut kurulumları kaldır.
        if (baseName.Contains("chrome"))
        {
            // The branch for names containing "chrome" runs a chain of removals, each wrapped so
            // that a failure skips only that step. The outer catch ends the branch, but the
            // service and process stage below still runs.
            try
            {
                // Existing installs are removed first, so the lock-file, registry and folder
                // cleanup below act on the state left after those uninstallers ran.
                UninstallOldChromeInstalls();
                // Kilitli Google Update lock dosyalarını temizle
                var googleDirs = new[] {
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Update"),
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Update")
                };
                // Only *.lock files directly inside each update folder are deleted; subfolders are
                // not searched.
                foreach (var gdir in googleDirs)
                {
                    if (Directory.Exists(gdir))
                    {
                        foreach (var lockFile in Directory.GetFiles(gdir, "*.lock"))
                        {
                            try { File.Delete(lockFile); } catch { }
                        }
                    }
                }
                // MSI olmayan kurulumların kaldırma kayıtlarını da temizle
                var perUserRegKeys = new[] {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Google Chrome",
                    @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Google Chrome"
                };
                // Both registry views are checked. An entry is deleted only when its
                // UninstallString does not mention MsiExec, so MSI-registered entries are left to
                // Windows Installer. DeleteSubKeyTree with false does not throw when the key is
                // already gone.
                foreach (var regKey in perUserRegKeys)
                {
                    try
                    {
                        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey);
                        if (key != null)
                        {
                            var us = key.GetValue("UninstallString")?.ToString() ?? "";
                            if (!us.Contains("MsiExec", StringComparison.OrdinalIgnoreCase))
                            {
                                Console.WriteLine($"[PRE-INSTALL] Chrome: Per-user kalıntı temizleniyor: {regKey}");
                                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(regKey, false);
                            }
                        }
                    }
                    catch { }
                }
                // Google Update zamanlanmış görevlerini devre dışı bırak
                var tasksToDisable = new[] { "GoogleUpdateTaskMachineCore", "GoogleUpdateTaskMachineUA" };
                // Each schtasks call is given five seconds, and its exit code is not checked.
                foreach (var taskName in tasksToDisable)
                {
                    try
                    {
                        var psi = new ProcessStartInfo("schtasks", $"/Change /TN \"{taskName}\" /Disable")
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false
                        };
                        var p = Process.Start(psi);
                        p?.WaitForExit(5000);
                    }
                    catch { }
                }
                // Eski Google\Update dizinini temizle
                var oldGoogleUpdateV1 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                var dirsToClean = new[] {
                    System.IO.Path.Combine(oldGoogleUpdateV1, "Google", "Update"),
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Update")
                };
                // The update folders are deleted recursively; a folder that is locked or already
                // missing is skipped silently.
                foreach (var dir in dirsToClean)
                {
                    if (Directory.Exists(dir))
                    {
                        try { Directory.Delete(dir, true); Console.WriteLine($"[PRE-INSTALL] Chrome: Google Update dizini silindi: {dir}"); }
                        catch { }
                    }
                }
                Console.WriteLine("[PRE-INSTALL] Chrome: Ön temizlik tamamlandı");
            }
            catch { }
        }

        // Servisleri durdur (15 sn zaman aşımı)
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // Service stops and process kills run on a worker task that the caller waits on for at
        // most 15 seconds. The token passed to Task.Run can only prevent a start that has not
        // happened yet, so work still running after the wait continues in the background.
        var killTask = Task.Run(() =>
        {
            foreach (var svcName in servicesToStop)
            {
                try
                {
                    using var sc = new System.ServiceProcess.ServiceController(svcName);
                    // Only running services are stopped. Each stop waits up to ten seconds, so a
                    // long service list can use up the 15-second budget by itself.
                    if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        Console.WriteLine($"[PRE-INSTALL] Servis durduruluyor: {svcName}");
                        sc.Stop();
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }
                }
                catch { }
            }

            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    // ProcessName has no ".exe" suffix, which is why the map lists bare names; the
                    // set lookup ignores case.
                    if (!processesToKill.Contains(proc.ProcessName)) continue;

                    // "updater" prosesi genel bir isim (Zoom, Adobe vb.) — sadece Google Update'a ait olanı kapat
                    if (proc.ProcessName.Equals("updater", StringComparison.OrdinalIgnoreCase))
                    {
                        string? exe = null;
                        try { exe = proc.MainModule?.FileName; } catch { }
                        // A process named "updater" is killed only when its main module path can
                        // be read and contains the vendor folder name checked here. An unreadable
                        // path leaves the process running.
                        if (exe == null || !exe.Contains("Google", StringComparison.OrdinalIgnoreCase))
                            continue;
                    }

                    Console.WriteLine($"[PRE-INSTALL] Process kapatılıyor: {proc.ProcessName} (PID:{proc.Id})");
                    // Killing the whole tree also ends child processes, and each kill waits up to
                    // three seconds. The finally block disposes every Process object, including
                    // skipped ones.
                    proc.Kill(entireProcessTree: true);
                    proc.WaitForExit(3000);
                }
                catch { }
                finally { proc.Dispose(); }
            }
        }, cts.Token);

        // Wait returns false after 15 seconds without throwing. The extra second gives the OS time
        // to release file handles before the installer starts.
        killTask.Wait(TimeSpan.FromSeconds(15));
        Thread.Sleep(1000); // Dosya kilitlerinin serbest kalması için bekle
    }

    /// <summary>
    /// Kurulum öncesi aynı ProductCode ile kurulu MSI'yi kaldırır.
    /// Sadece /qn kullanılır — kullanıcı arayüzü açılmaz.
    /// </summary>
    private static async Task RemoveExistingMsiBeforeInstall(string msiPath, string fileName)
    {
        try
        {
            // MSI ProductCode'u al
            var productCode = GetMsiProductCode(msiPath);
            // Without a readable ProductCode there is nothing to compare, so the install proceeds
            // with no removal.
            if (string.IsNullOrEmpty(productCode))
                return;

            // Registry'de bu ürün var mı kontrol et
            var uninstallPaths = new[] { $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}",
                                         $@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}" };

            // The product counts as installed if its ProductCode is a key name under either the
            // native or the WOW6432Node Uninstall branch of HKLM.
            var installed = false;
            foreach (var regPath in uninstallPaths)
            {
                try
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath);
                    if (key != null) { installed = true; break; }
                }
                catch { }
            }

            if (!installed)
                return;

            Console.WriteLine($"[PRE-INSTALL] Mevcut MSI kurulumu kaldırılıyor: {productCode} ({fileName})");

            // /x ile kaldır, log temp'e yazılır
            var removeLog = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"MK_MSI_Uninstall_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            // Removal is silent, with restart suppressed and a timestamped verbose log in temp.
            // The exit code is only logged, so a failed removal still lets the install go ahead.
            var (exitCode, _) = await RunProcessAsync("msiexec.exe", $"/x {productCode} /qn /norestart REBOOT=ReallySuppress /l*v \"{removeLog}\"");
            // The three-second pause follows only codes 0, 1605 and 3010.
            Console.WriteLine($"[PRE-INSTALL] Mevcut MSI kaldırma sonucu: ExitCode={exitCode}");

            // Kaldırma başarılıysa MSI registry temizliği için bekle
            if (exitCode == 0 || exitCode == 1605 || exitCode == 3010)
                Thread.Sleep(3000);
        }
        catch (Exception ex)
        {
            // Any failure here is logged and swallowed, and the caller continues with the install.
            Console.WriteLine($"[PRE-INSTALL] Mevcut MSI kaldırma hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// MSI dosyasının ProductCode'unu Win32 API ile okur.
    /// </summary>
    private static string? GetMsiProductCode(string msiPath)
    {
        try
        {
            // The package is opened with persist value 0, which the MSI API treats as read-only.
            // Any nonzero return counts as failure and yields null.
            var ret = MsiOpenDatabase(msiPath, 0, out var hDb);
            if (ret != 0 || hDb == IntPtr.Zero) return null;

            // The nested finally blocks close the record, view and database handles in reverse
            // order of opening, including on the early returns.
            try
            {
                // The query reads the Value of the single Property row named ProductCode;
                // backquotes are MSI SQL's identifier quoting.
                ret = MsiDatabaseOpenView(hDb, "SELECT `Value` FROM `Property` WHERE `Property` = 'ProductCode'", out var hView);
                if (ret != 0 || hView == IntPtr.Zero) return null;

                try
                {
                    ret = MsiViewExecute(hView, IntPtr.Zero);
                    if (ret != 0) return null;

                    // Fetch returns the first row. A package without that property gives a nonzero
                    // code or no record, and null is returned.
                    ret = MsiViewFetch(hView, out var hRecord);
                    if (ret != 0 || hRecord == IntPtr.Zero) return null;

                    try
                    {
                        // The buffer holds 256 characters, well above the 38 of a braced GUID. On
                        // success, sb is rewritten to the number of characters copied, which sets
                        // the string length. A longer value makes the call return nonzero, and
                        // null is returned.
                        var sb = 256u;
                        var buf = new char[(int)sb];
                        ret = MsiRecordGetString(hRecord, 1, buf, ref sb);
                        return ret == 0 ? new string(buf, 0, (int)sb) : null;
                    }
                    finally { MsiCloseHandle(hRecord); }
                }
                finally { MsiCloseHandle(hView); }
            }
            finally { MsiCloseHandle(hDb); }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MSI] ProductCode okunamadı: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// MSI log dosyasının son N satırını okur — hata ayıklama için.
    /// </summary>
    private static string ReadLogTail(string logPath, int lineCount)
    {
        try
        {
            // A missing log, for example when msiexec never started, gives an empty string, and
            // nothing is appended.
            if (!File.Exists(logPath)) return "";
            var lines = File.ReadAllLines(logPath);
            var start = Math.Max(0, lines.Length - lineCount);
            return string.Join("\n", lines[start..]);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Chrome kurulumundan önce 32-bit ve per-user kalıntı Chrome kurulumlarını kaldırır.
    /// </summary>
    private static void UninstallOldChromeInstalls()
    {
        // Chrome'un tüm kurulum noktalarını tara (MSI + EXE/per-user)
        var searchPaths = new[] {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        // Ayrıca HKEY_USERS altındaki per-user kurulumları da tara
        var hkcuPaths = new List<(string path, Microsoft.Win32.RegistryKey hive)>();
        // Each loaded user hive under HKEY_USERS is added with its own Uninstall path, skipping
        // the _Classes companions and .DEFAULT. All these entries share the one Users key object
        // as their root.
        try
        {
            using var users = Microsoft.Win32.Registry.Users;
            foreach (var sub in users.GetSubKeyNames())
            {
                // _Classes anahtarları ve .DEFAULT hariç tut
                if (!sub.EndsWith("_Classes") && sub != ".DEFAULT")
                    hkcuPaths.Add((sub + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", users));
            }
        }
        catch { }

        // Machine-wide keys come first, then user hives. Each pair carries the root key that its
        // path is opened against.
        foreach (var (path, hive) in searchPaths.Select(p => (p, Microsoft.Win32.Registry.LocalMachine)).Concat(hkcuPaths))
        {
            try
            {
                using var uninstallKey = hive.OpenSubKey(path);
                if (uninstallKey == null) continue;

                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    try
                    {
                        using var subKey = uninstallKey.OpenSubKey(subKeyName);
                        if (subKey == null) continue;

                        // Any display name containing "Chrome", in any case, is selected.
                        var displayName = subKey.GetValue("DisplayName")?.ToString() ?? "";
                        if (!displayName.Contains("Google Chrome", StringComparison.OrdinalIgnoreCase) &&
                            !displayName.Contains("Chrome", StringComparison.OrdinalIgnoreCase))
                            continue;

                        var uninstallStr = subKey.GetValue("UninstallString")?.ToString() ?? "";
                        var installLoc = subKey.GetValue("InstallLocation")?.ToString() ?? "";

                        // MSI tabanlı kurulum → msiexec ile kaldır
                        if (uninstallStr.Contains("MsiExec", StringComparison.OrdinalIgnoreCase))
                        {
                            // For MSI entries, only installs located under the 32-bit Program
                            // Files folder are removed. Others, including those with an empty
                            // InstallLocation, fall through to the continue below.
                            var progFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

                            // Sadece x86 (Program Files (x86)) kurulumunu kaldır — x64 Chrome'a dokunma
                            if (!string.IsNullOrEmpty(installLoc) &&
                                installLoc.Contains(progFilesX86, StringComparison.OrdinalIgnoreCase))
                            {
                                Console.WriteLine($"[PRE-INSTALL] Chrome x86 MSI kaldırılıyor: {displayName} @ {installLoc}");
                                // The Uninstall subkey name is used as the product code, matching
                                // how Windows Installer registers products under their
                                // ProductCode. msiexec gets up to two minutes.
                                var productCode = subKeyName;
                                try
                                {
                                    var psi = new ProcessStartInfo("msiexec.exe", $"/X{productCode} /qn /norestart REBOOT=ReallySuppress")
                                    {
                                        CreateNoWindow = true,
                                        UseShellExecute = false,
                                    };
                                    var p = Process.Start(psi);
                                    p?.WaitForExit(120000);
                                    Console.WriteLine($"[PRE-INSTALL] Chrome x86 MSI kaldırma sonucu: {p?.ExitCode}");
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine($"[PRE-INSTALL] Chrome x86 MSI kaldırma hatası: {ex.Message}");
                                }
                            }
                            // MSI entries never reach the EXE branch, whether or not they were
                            // removed.
                            continue;
                        }

                        // EXE/per-user kurulum → kaldırma string'ini kullan
                        if (!string.IsNullOrEmpty(uninstallStr))
                        {
                            Console.WriteLine($"[PRE-INSTALL] Chrome per-user/x86 EXE kaldırılıyor: {displayName}, Uninstall: {uninstallStr}");
                            try
                            {
                                // Per-user Chrome kaldırma string'i genellikle:
                                // "C:\Users\...\AppData\Local\Google\Chrome\Application\{version}\Installer\setup.exe" --uninstall --system-level
                                // veya "...\setup.exe" --chrome --uninstall --system-level
                                string exePath;
                                string exeArgs;

                                // The string is split at the first "setup.exe": quotes are trimmed
                                // from the first part and the name is put back, and whatever
                                // followed becomes the arguments with "--force-uninstall"
                                // appended. C:\X\setup.exe --uninstall gives path C:\X\setup.exe
                                // and arguments "--uninstall --force-uninstall".
                                if (uninstallStr.Contains("setup.exe", StringComparison.OrdinalIgnoreCase))
                                {
                                    // "...\setup.exe" --chrome --uninstall --system-level
                                    var setupMatch = uninstallStr.Split("setup.exe", 2);
                                    exePath = setupMatch[0].Trim().Trim('"') + "setup.exe";
                                    exeArgs = (setupMatch.Length > 1 ? setupMatch[1].Trim() : "") + " --force-uninstall";
                                }
                                else
                                {
                                    // Diğer durumlar — doğrudan çalıştır
                                    exePath = uninstallStr.Trim('"');
                                    // Any other string is run as one path, with only outer quotes
                                    // trimmed, and fixed arguments.
                                    exeArgs = "--force-uninstall --silent";
                                }

                                var psi = new ProcessStartInfo(exePath, exeArgs)
                                {
                                    CreateNoWindow = true,
                                    UseShellExecute = false,
                                };
                                var p = Process.Start(psi);
                                // Each EXE uninstaller gets up to 60 seconds, and its result is
                                // only logged.
                                p?.WaitForExit(60000);
                                Console.WriteLine($"[PRE-INSTALL] Chrome EXE kaldırma sonucu: {p?.ExitCode}");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[PRE-INSTALL] Chrome EXE kaldırma hatası: {ex.Message}");
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // x86 Chrome dizinini doğrudan temizle (registry temizlenince dizin kalabiliyor)
        var chromeDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome");
        // The 32-bit program folder itself is removed after the uninstallers, whether or not they
        // succeeded; a failed delete is logged and ignored.
        if (Directory.Exists(chromeDir))
        {
            Console.WriteLine($"[PRE-INSTALL] Chrome x86 dizini temizleniyor: {chromeDir}");
            try
            {
                Directory.Delete(chromeDir, recursive: true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PRE-INSTALL] Chrome x86 dizin silme hatası: {ex.Message}");
            }
        }

        // Kaldırma işlemlerinin oturması için bekle
        Thread.Sleep(2000);
    }

    /// <summary>
    /// MSI kurulumu için sessiz argümanları kontrol eder, eksikse ekler.
    /// </summary>
    private static string EnsureMsiSilentArgs(string silentArgs, string? fileName = null)
    {
        // Empty input starts from "/qn", so "" ends as "/qn ALLUSERS=1 REBOOT=ReallySuppress",
        // plus one more property when the name contains "chrome". Callers add /norestart and the
        // log switch themselves.
        if (string.IsNullOrWhiteSpace(silentArgs))
        {
            silentArgs = "/qn";
        }

        // Sessiz mod /quiet, /qn, /qb, /passive'den birini içermeli
        if (!silentArgs.Contains("/quiet", StringComparison.OrdinalIgnoreCase) &&
            !silentArgs.Contains("/qn", StringComparison.OrdinalIgnoreCase) &&
            !silentArgs.Contains("/qb", StringComparison.OrdinalIgnoreCase) &&
            !silentArgs.Contains("/passive", StringComparison.OrdinalIgnoreCase))
        {
            // Any of the four quiet switches is accepted as given, including the basic-UI /qb and
            // /passive; /qn is appended only when none is present.
            silentArgs += " /qn";
        }

        // ALLUSERS=1 ile machine-level kurulum sağlanır
        if (!silentArgs.Contains("ALLUSERS", StringComparison.OrdinalIgnoreCase))
        {
            // The presence tests look for the property name as a substring, so any existing
            // ALLUSERS or REBOOT setting is kept, whatever its value.
            silentArgs += " ALLUSERS=1";
        }

        // Yeniden başlatmayı bastır
        if (!silentArgs.Contains("REBOOT", StringComparison.OrdinalIgnoreCase))
        {
            silentArgs += " REBOOT=ReallySuppress";
        }

        // Chrome MSI: Google Update ping'ini kapat
        if (fileName != null && fileName.Contains("chrome", StringComparison.OrdinalIgnoreCase))
        {
            if (!silentArgs.Contains("NOGOOGLEUPDATEPING", StringComparison.OrdinalIgnoreCase))
                silentArgs += " NOGOOGLEUPDATEPING=1";
        }

        return silentArgs;
    }

    /// <summary>
    /// Dosya uzantısından yükleyici türünü otomatik tahmin eder
    /// </summary>
    public static string DetectInstallerType(string filePath)
    {
        // .msp patches also map to "MSI", so they take the msiexec branch; an empty or unknown
        // extension gives "EXE".
        var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".msi" => "MSI",
            ".msp" => "MSI", // Microsoft patch
            _ => "EXE"
        };
    }

    /// <summary>
    /// Yükleyiciyi analiz eder ve hangi motorun kullanıldığını + önerilen silent parametreleri döner.
    /// </summary>
    public static string AnalyzeInstaller(string filePath)
    {
        // Builds a flat string dictionary and serializes it to JSON. The defaults mean an
        // undetected file still reports engine "Bilinmiyor", "/S" and method "Varsayılan". The
        // error, versionInfo and fileSize keys appear only on the paths that set them.
        var result = new Dictionary<string, string>
        {
            ["filePath"] = filePath,
            ["fileName"] = System.IO.Path.GetFileName(filePath),
            ["engine"] = "Bilinmiyor",
            ["silentArgs"] = "/S",
            ["method"] = "Varsayılan"
        };

        try
        {
            // A UNC path skips the existence check. An unreachable share then fails inside the
            // later readers, whose catches leave the defaults or a name match.
            if (!File.Exists(filePath) && !filePath.StartsWith(@"\\"))
            {
                result["error"] = "Dosya bulunamadı";
                return System.Text.Json.JsonSerializer.Serialize(result);
            }

            var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            // The MSI shortcut here checks only ".msi", so a .msp file goes through the EXE
            // checks, unlike in DetectInstallerType.
            if (ext == ".msi")
            {
                result["engine"] = "Windows Installer (MSI)";
                result["silentArgs"] = "/quiet /norestart ALLUSERS=1";
                result["method"] = "Dosya uzantısı";
                return System.Text.Json.JsonSerializer.Serialize(result);
            }

            // 1) Dosya adı eşleştirme (bilinen uygulamalar)
            var nameBased = DetectSilentArgsByName(System.IO.Path.GetFileNameWithoutExtension(filePath));
            // A file-name match wins over any metadata; the analysis uses the same name rules as
            // the install path.
            if (nameBased != null)
            {
                result["engine"] = "Bilinen Uygulama";
                result["silentArgs"] = nameBased;
                result["method"] = "Dosya adı eşleşmesi";
                return System.Text.Json.JsonSerializer.Serialize(result);
            }

            // 2) PE VersionInfo (binary'ye gömülü metadata)
            try
            {
                // The four metadata fields are joined into one lowercase string. This engine list
                // is shorter than DetectByVersionInfo's, so engines found only there fall through
                // to the byte scan here.
                var vi = FileVersionInfo.GetVersionInfo(filePath);
                var meta = $"{vi.FileDescription} {vi.CompanyName} {vi.ProductName} {vi.LegalCopyright}";
                var metaLower = meta.ToLowerInvariant();

                string? detectedEngine = null;
                string? detectedArgs = null;

                if (metaLower.Contains("inno setup"))
                {
                    detectedEngine = "Inno Setup";
                    detectedArgs = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-";
                }
                else if (metaLower.Contains("nullsoft") || metaLower.Contains("nsis"))
                {
                    detectedEngine = "NSIS (Nullsoft)";
                    detectedArgs = "/S";
                }
                else if (metaLower.Contains("installshield") || metaLower.Contains("flexera"))
                {
                    detectedEngine = "InstallShield";
                    detectedArgs = "/s /v\"/qn /norestart\"";
                }
                else if (metaLower.Contains("wix") || metaLower.Contains("wixtoolset"))
                {
                    detectedEngine = "WiX Burn Bundle";
                    detectedArgs = "/quiet /norestart";
                }
                else if (metaLower.Contains("advanced installer") || metaLower.Contains("caphyon"))
                {
                    detectedEngine = "Advanced Installer";
                    detectedArgs = "/i /qn /norestart";
                }
                else if (metaLower.Contains("install4j"))
                {
                    detectedEngine = "install4j";
                    detectedArgs = "-q";
                }
                else if (metaLower.Contains("squirrel") || metaLower.Contains("electron"))
                {
                    detectedEngine = "Squirrel (Electron)";
                    detectedArgs = "--silent";
                }

                if (detectedEngine != null)
                {
                    result["engine"] = detectedEngine;
                    result["silentArgs"] = detectedArgs!;
                    result["method"] = "PE VersionInfo";
                    result["versionInfo"] = meta.Trim();
                    return System.Text.Json.JsonSerializer.Serialize(result);
                }
            }
            catch { }

            // 3) İkili imza taraması (fallback)
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // At most the first 2 MB is read. The cap is applied before the int cast, so large
                // files cannot overflow it.
                var fileLen = (int)Math.Min(fs.Length, 2 * 1024 * 1024); // İlk 2MB
                var buf = new byte[fileLen];
                fs.Read(buf, 0, fileLen);
                // ASCII decoding turns every byte above 127 into '?', so only plain-ASCII markers
                // can match.
                var content = System.Text.Encoding.ASCII.GetString(buf);

                // Son 512KB da oku (bazı imzalar dosya sonunda olabilir)
                string tailContent = "";
                // A tail is read only for files over 2 MB, and it never overlaps the head: a 2.3
                // MB file gives a 0.3 MB tail, and a 10 MB file gives the last 512 KB.
                if (fs.Length > fileLen)
                {
                    var tailLen = (int)Math.Min(fs.Length - fileLen, 512 * 1024);
                    fs.Seek(-tailLen, SeekOrigin.End);
                    var tailBuf = new byte[tailLen];
                    fs.Read(tailBuf, 0, tailLen);
                    tailContent = System.Text.Encoding.ASCII.GetString(tailBuf);
                }

                var fullContent = content + tailContent;

                string? detectedEngine = null;
                string? detectedArgs = null;

                // The first match wins, in the order listed. This marker set is smaller than
                // DetectByBinarySignature's, and fileSize is recorded whether or not a marker
                // matched.
                if (fullContent.Contains("Inno Setup", StringComparison.OrdinalIgnoreCase))
                {
                    detectedEngine = "Inno Setup";
                    detectedArgs = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-";
                }
                else if (fullContent.Contains("NullsoftInst", StringComparison.OrdinalIgnoreCase) ||
                         fullContent.Contains("NSIS", StringComparison.OrdinalIgnoreCase))
                {
                    detectedEngine = "NSIS (Nullsoft)";
                    detectedArgs = "/S";
                }
                else if (fullContent.Contains("WiXBurn", StringComparison.OrdinalIgnoreCase) ||
                         fullContent.Contains("wixburn", StringComparison.OrdinalIgnoreCase))
                {
                    detectedEngine = "WiX Burn Bundle";
                    detectedArgs = "/quiet /norestart";
                }
                else if (fullContent.Contains("InstallShield", StringComparison.OrdinalIgnoreCase) ||
                         fullContent.Contains("iKernel", StringComparison.OrdinalIgnoreCase))
                {
                    detectedEngine = "InstallShield";
                    detectedArgs = "/s /v\"/qn /norestart\"";
                }
                else if (fullContent.Contains("Wise Installation", StringComparison.OrdinalIgnoreCase))
                {
                    detectedEngine = "Wise Installation";
                    detectedArgs = "/S";
                }
                else if (fullContent.Contains("Advanced Installer", StringComparison.OrdinalIgnoreCase))
                {
                    detectedEngine = "Advanced Installer";
                    detectedArgs = "/i /qn /norestart";
                }
                else if (fullContent.Contains("Setup Factory", StringComparison.OrdinalIgnoreCase) ||
                         fullContent.Contains("SUF_LAUNCH", StringComparison.OrdinalIgnoreCase))
                {
                    detectedEngine = "Setup Factory";
                    detectedArgs = "/S";
                }
                else if (fullContent.Contains("install4j", StringComparison.OrdinalIgnoreCase))
                {
                    detectedEngine = "install4j";
                    detectedArgs = "-q";
                }
                else if (fullContent.Contains("SFXCAB", StringComparison.OrdinalIgnoreCase) ||
                         fullContent.Contains("wextract", StringComparison.OrdinalIgnoreCase))
                {
                    detectedEngine = "Microsoft SFXCAB";
                    detectedArgs = "/q /norestart";
                }
                else if (fullContent.Contains("7-Zip SFX", StringComparison.OrdinalIgnoreCase) ||
                         fullContent.Contains("7zS.sfx", StringComparison.OrdinalIgnoreCase))
                {
                    detectedEngine = "7-Zip SFX";
                    detectedArgs = "/S";
                }

                if (detectedEngine != null)
                {
                    result["engine"] = detectedEngine;
                    result["silentArgs"] = detectedArgs!;
                    result["method"] = "Binary imza taraması";
                    result["fileSize"] = fs.Length.ToString();
                    return System.Text.Json.JsonSerializer.Serialize(result);
                }

                // Reached when no marker matched: the default engine and arguments stay, and only
                // the size is added.
                result["fileSize"] = fs.Length.ToString();
            }
            catch { }
        }
        catch (Exception ex)
        {
            // Only exceptions thrown outside the inner try blocks reach here. Failures inside them
            // are swallowed, and the analysis moves on to the next stage.
            result["error"] = MerkezKontrol.Shared.HataCevirici.Turkce(ex);
        }

        return System.Text.Json.JsonSerializer.Serialize(result);
    }

    /// <summary>
    /// Silent args boşsa veya yetersizse dosya türüne göre otomatik tespit eder.
    /// </summary>
    private static string EnsureEffectiveSilentArgs(string filePath, string silentArgs)
    {
        // The extension decides only the MSI shortcut. When the type is MSI, the caller later
        // completes the arguments with EnsureMsiSilentArgs.
        var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();

        // MSI — parametreler olduğu gibi bırakılır
        if (ext == ".msi") return silentArgs;

        // 1) Dosya adı eşleştirme
        var nameBased = DetectSilentArgsByName(System.IO.Path.GetFileNameWithoutExtension(filePath));
        // Name rules and version metadata both override whatever the caller supplied. A file named
        // "vlc-setup.exe" receives "/S /L=1055" even if other arguments were given.
        if (nameBased != null) return nameBased;

        // 2) PE VersionInfo
        var vi = DetectByVersionInfo(filePath);
        if (vi != null) return vi;

        // 3) Manuel girilmiş parametreler varsa ve mantıklıysa onları kullan
        if (!string.IsNullOrWhiteSpace(silentArgs))
        {
            var upper = silentArgs.ToUpperInvariant();
            // Caller arguments beat the byte scan only when they carry a strong quiet marker,
            // compared in upper case. "/verysilent /norestart" qualifies; "/S" alone does not and
            // is used only if the scan finds nothing.
            if (upper.Contains("VERYSILENT") || upper.Contains("/QN") || 
                upper.Contains("/QUIET") || upper.Contains("--SILENT") ||
                upper.Contains("/SUPPRESSMSGBOXES"))
            {
                return silentArgs;
            }
        }

        // 4) İkili imza taraması
        var imza = DetectByBinarySignature(filePath);
        if (imza != null) return imza;

        // 5) Manuel girilmiş parametreler varsa onları kullan
        if (!string.IsNullOrWhiteSpace(silentArgs)) return silentArgs;

        // 6) Son çare: NSIS varsayılanı
        return "/S";
    }

    /// <summary>
    /// Yükleyici dosyasından etkili silent argümanları otomatik tespit eder.
    /// Dosya adı, PE VersionInfo ve ikili imza taraması tabanlıdır.
    /// </summary>
    public static string DetectSilentArgs(string filePath)
    {
        // Runs the same chain as EnsureEffectiveSilentArgs without caller input; for .msi it
        // returns "/quiet /norestart" instead of passing arguments through.
        var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();

        // MSI dosyaları her zaman standart /quiet kullanır
        if (ext == ".msi")
        {
            return "/quiet /norestart";
        }

        // EXE için üç aşamalı tespit zinciri:
        // 1) Dosya adı eşleştirme (hızlı, bilinen uygulamalar)
        var nameBased = DetectSilentArgsByName(System.IO.Path.GetFileNameWithoutExtension(filePath));
        if (nameBased != null) return nameBased;

        // 2) PE VersionInfo (CompanyName, FileDescription, LegalCopyright alanları)
        var versionBased = DetectByVersionInfo(filePath);
        if (versionBased != null) return versionBased;

        // 3) İkili dosya imza taraması (son çare)
        var binaryBased = DetectByBinarySignature(filePath);
        if (binaryBased != null) return binaryBased;

        // 4) Tespit edilemedi — NSIS varsayılanı
        return "/S";
    }

    /// <summary>
    /// PE VersionInfo üzerinden yükleyici tipini tespit eder.
    /// </summary>
    private static string? DetectByVersionInfo(string filePath)
    {
        try
        {
            // Absent version fields are null and interpolate as empty, so the combined string
            // still forms. The first matching check decides, so order matters when metadata
            // mentions more than one engine; the "wise" check needs both words somewhere in the
            // text, not next to each other.
            var vi = FileVersionInfo.GetVersionInfo(filePath);
            var meta = $"{vi.FileDescription} {vi.CompanyName} {vi.ProductName} {vi.LegalCopyright}".ToLowerInvariant();

            // Inno Setup signature in PE resources
            if (meta.Contains("inno setup")) return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-";

            // NSIS signature
            if (meta.Contains("nullsoft") || meta.Contains("nsis")) return "/S";

            // InstallShield signature
            if (meta.Contains("installshield") || meta.Contains("flexera"))
                return "/s /v\"/qn /norestart\"";

            // WiX Burn bundle
            if (meta.Contains("wix") || meta.Contains("wixtoolset"))
                return "/quiet /norestart";

            // Advanced Installer
            if (meta.Contains("advanced installer") || meta.Contains("caphyon"))
                return "/i /qn /norestart";

            // Wise Installation Studio
            if (meta.Contains("wise") && meta.Contains("install"))
                return "/S";

            // Ghost Installer
            if (meta.Contains("ghost installer"))
                return "/s";

            // Setup Factory
            if (meta.Contains("setup factory"))
                return "/S";

            // install4j
            if (meta.Contains("install4j"))
                return "-q";

            // InstallAware
            if (meta.Contains("installaware"))
                return "/s";

            // Squirrel (Electron apps)
            if (meta.Contains("squirrel") || meta.Contains("electron"))
                return "--silent";
        }
        catch { }

        return null;
    }

    /// <summary>
    /// İkili dosya imza taraması — dosyanın ilk 2MB'ı ve son 512KB'ında string pattern araması.
    /// Bilinen bootstrapper imzalarını arar.
    /// </summary>
    private static string? DetectByBinarySignature(string filePath)
    {
        try
        {
            // Uses the same windowing as AnalyzeInstaller: up to 2 MB from the start and up to 512
            // KB from the end, decoded as ASCII.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var fileLen = (int)Math.Min(fs.Length, 2 * 1024 * 1024); // İlk 2MB
            var buffer = new byte[fileLen];
            fs.Read(buffer, 0, fileLen);

            var content = System.Text.Encoding.ASCII.GetString(buffer);

            // Son 512KB da kontrol et (bazı imzalar dosya sonunda olabilir)
            string tailContent = "";
            if (fs.Length > fileLen)
            {
                var tailLen = (int)Math.Min(fs.Length - fileLen, 512 * 1024);
                fs.Seek(-tailLen, SeekOrigin.End);
                var tailBuf = new byte[tailLen];
                fs.Read(tailBuf, 0, tailLen);
                tailContent = System.Text.Encoding.ASCII.GetString(tailBuf);
            }

            // Head and tail are joined into one string, so a marker split across their boundary is
            // not found. Checks run top to bottom and the first hit wins, with the broad general
            // test last, so a file carrying a specific marker above and the general one is classed
            // by the specific one.
            var fullContent = content + tailContent;

            // ── Imza bazlı tespit ──

            // Inno Setup
            if (fullContent.Contains("Inno Setup", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("InnoSetup", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("Inno Setup Setup Data", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("iscc.exe", StringComparison.OrdinalIgnoreCase))
            {
                return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-";
            }

            // NSIS signature (NullsoftInst / Nullsoft.NSIS / NSIS Error)
            if (fullContent.Contains("NullsoftInst", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("Nullsoft.NSIS", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("NSIS Error", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("NSISError", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("nsis_unsigned", StringComparison.OrdinalIgnoreCase))
            {
                return "/S";
            }

            // WiX Burn bootstrapper
            if (fullContent.Contains("WiXBurn", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("wixburn", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains(".wixburn", StringComparison.OrdinalIgnoreCase))
            {
                return "/quiet /norestart";
            }

            // InstallShield
            if (fullContent.Contains("InstallShield", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("iKernel", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("_Setup.dll", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("ISSetupFile", StringComparison.OrdinalIgnoreCase))
            {
                return "/s /v\"/qn /norestart\"";
            }

            // Wise Installation Studio
            if (fullContent.Contains("Wise Installation", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("WiseMain", StringComparison.OrdinalIgnoreCase))
            {
                return "/S";
            }

            // Advanced Installer
            if (fullContent.Contains("Advanced Installer", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("advancedinstaller", StringComparison.OrdinalIgnoreCase))
            {
                return "/i /qn /norestart";
            }

            // Ghost Installer
            if (fullContent.Contains("Ghost Installer", StringComparison.OrdinalIgnoreCase))
            {
                return "/s";
            }

            // Setup Factory
            if (fullContent.Contains("Setup Factory", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("SUF_LAUNCH", StringComparison.OrdinalIgnoreCase))
            {
                return "/S";
            }

            // install4j
            if (fullContent.Contains("install4j", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("i4jruntime", StringComparison.OrdinalIgnoreCase))
            {
                return "-q";
            }

            // InstallAware
            if (fullContent.Contains("InstallAware", StringComparison.OrdinalIgnoreCase))
            {
                return "/s";
            }

            // Squirrel (Electron installer)
            if (fullContent.Contains("Squirrel", StringComparison.OrdinalIgnoreCase) &&
                fullContent.Contains("Update.exe", StringComparison.OrdinalIgnoreCase))
            {
                // Both markers must appear somewhere in the scanned text for this result.
                return "--silent";
            }

            // Microsoft SFXCAB / IExpress
            if (fullContent.Contains("SFXCAB", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("wextract", StringComparison.OrdinalIgnoreCase))
            {
                return "/q /norestart";
            }

            // 7-Zip SFX
            if (fullContent.Contains("7-Zip SFX", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("7zS.sfx", StringComparison.OrdinalIgnoreCase))
            {
                return "/S";
            }

            // Genel Nullsoft/NSIS işaretleri
            if (fullContent.Contains("Nullsoft", StringComparison.OrdinalIgnoreCase) ||
                fullContent.Contains("NSIS", StringComparison.OrdinalIgnoreCase))
            {
                return "/S";
            }
        }
        catch (Exception ex)
        {
            // Any read failure, such as a locked or missing file, is logged, and null is returned
            // so the caller moves on to its next source.
            Console.WriteLine($"[INSTALLER] Binary imza taraması hatası: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Dosya adından bilinen uygulamaların sessiz parametrelerini döner.
    /// </summary>
    private static string? DetectSilentArgsByName(string fileName)
    {
        // Rules run top to bottom on the lowercased base name, and the first substring hit wins,
        // so a name containing several keys takes the earliest rule. For example, "7z" is tested
        // before any later rule.
        var lower = fileName.ToLowerInvariant();

        // Popüler uygulamaların bilinen parametreleri
        if (lower.Contains("foxit")) return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-";
        if (lower.Contains("7z") || lower.Contains("7-zip")) return "/S";
        if (lower.Contains("vlc")) return "/S /L=1055";
        if (lower.Contains("chrome")) return "/silent /install";
        if (lower.Contains("firefox")) return "-ms";
        // A name containing "adobe" without "reader" or "acrobat" does not return here and
        // continues to the later rules.
        if (lower.Contains("adobe"))
            if (lower.Contains("reader") || lower.Contains("acrobat"))
                return "/sAll /rs /msi EULA_ACCEPT=YES";
        if (lower.Contains("teamviewer")) return "/S";
        if (lower.Contains("anydesk")) return "--install --silent";
        if (lower.Contains("notepad") || lower.Contains("npp")) return "/S";
        if (lower.Contains("winrar")) return "/S";
        if (lower.Contains("putty")) return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
        // Substring rules can match inside longer words: any name containing "java", "jre" or
        // "jdk" returns "/s".
        if (lower.Contains("jre") || lower.Contains("jdk") || lower.Contains("java")) return "/s";
        if (lower.Contains("dotnet") || lower.Contains("windowsdesktop")) return "/quiet /norestart";
        if (lower.Contains("vc_redist") || lower.Contains("vcredist")) return "/quiet /norestart";
        if (lower.Contains("libreoffice")) return "/S";
        if (lower.Contains("zoom")) return "/silent /install";
        if (lower.Contains("greenshot")) return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
        if (lower.Contains("ultravnc")) return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
        // Any name containing "usb" gets this combined set of quiet switches.
        if (lower.Contains("usb")) return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /S";
        if (lower.Contains("arksigner")) return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
        if (lower.Contains("netgsm") || lower.Contains("faks")) return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-";
        if (lower.Contains("winscp")) return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
        if (lower.Contains("filezilla")) return "/S /user=all";
        if (lower.Contains("forticlient")) return "/quiet /norestart";
        if (lower.Contains("sophos")) return "--products=antivirus,intercept --quiet";
        if (lower.Contains("kaspersky") || lower.Contains("setup_kes")) return "/pEULA=1 /pPRIVACYPOLICY=1 /s";
        if (lower.Contains("eset") || lower.Contains("ees_nt")) return "/qn /norestart";
        if (lower.Contains("git-")) return "/VERYSILENT /NORESTART /NOCANCEL /SUPPRESSMSGBOXES";
        if (lower.Contains("python")) return "/quiet InstallAllUsers=1 PrependPath=1 Include_test=0";
        if (lower.Contains("node-") || lower.Contains("nodejs")) return "/qn /norestart";

        // null lets the caller fall through to the metadata and byte checks.
        return null;
    }

    /// <summary>
    /// Windows API tabanlı süreç durdurma (tasklist/taskkill kullanmaz).
    /// WMI ile servis listesi alır, süreçleri Process.Kill ile sonlandırır.
    /// </summary>
    private static void StopRelatedProcesses(string uninstallString)
    {
        // Stopping is scoped to the uninstaller's folder: services whose command line mentions
        // that folder and processes whose executable lies under it are stopped, all inside a
        // 15-second window. Failures are logged and skipped.
        try
        {
            string? appDir = null;

            // Uninstall string'den dizini çıkar
            var cleanPath = uninstallString.Trim().Trim('"');
            if (cleanPath.Contains(".exe", StringComparison.OrdinalIgnoreCase))
            {
                var exeIdx = cleanPath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4;
                var exePath = cleanPath[..exeIdx].Trim('"');
                appDir = System.IO.Path.GetDirectoryName(exePath);
            }

            if (string.IsNullOrEmpty(appDir)) return;

            // Windows sistem dizinlerinden çalışan araçlar (msiexec, rundll32) için süreç durdurma yapılmaz
            var sistemDizinleri = new[]
            {
                Environment.SystemDirectory,
                Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
                Environment.GetFolderPath(Environment.SpecialFolder.Windows)
            };
            // A folder equal to System32, the 32-bit system folder or the Windows folder, compared
            // without trailing backslashes, also ends the method. A full msiexec path therefore
            // does not lead to stopping everything that runs from System32.
            if (sistemDizinleri.Any(d => !string.IsNullOrEmpty(d) &&
                    string.Equals(d.TrimEnd('\\'), appDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                return;

            Console.WriteLine($"[UNINSTALL] Uygulama dizini: {appDir}");

            // 15 saniye timeout — kilitlenmeyi önle
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var killTask = Task.Run(() =>
            {

            // Önce bu dizinden çalışan servisleri durdur
            try
            {
                // The WMI query is bounded to ten seconds. A service matches when its PathName
                // contains the folder anywhere, and each stop waits up to ten seconds.
                var enumOpts = new System.Management.EnumerationOptions
                {
                    Timeout = TimeSpan.FromSeconds(10)
                };
                using var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT Name, PathName FROM Win32_Service WHERE State='Running'")
                {
                    Options = enumOpts
                };
                using var services = searcher.Get();
                foreach (System.Management.ManagementObject svc in services)
                {
                    // Each ManagementObject is disposed at the end of its iteration through this
                    // discard using.
                    using var _ = svc;
                    var pathName = svc["PathName"]?.ToString() ?? "";
                    if (pathName.Contains(appDir, StringComparison.OrdinalIgnoreCase))
                    {
                        var svcName = svc["Name"]?.ToString() ?? "";
                        Console.WriteLine($"[UNINSTALL] Servis durduruluyor: {svcName}");
                        try
                        {
                            using var sc = new System.ServiceProcess.ServiceController(svcName);
                            sc.Stop();
                            sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // Çalışan process'leri kontrol et ve sonlandır
            try
            {
                var allProcesses = Process.GetProcesses();
                foreach (var proc in allProcesses)
                {
                    try
                    {
                        try
                        {
                            string? procPath = null;
                            // Reading MainModule can throw, for example for protected processes;
                            // those are skipped rather than killed.
                            try { procPath = proc.MainModule?.FileName; } catch { }
                            if (string.IsNullOrEmpty(procPath)) continue;

                            // The folder is matched as a text prefix, ignoring case. Child
                            // processes are killed with the tree, and each kill waits up to three
                            // seconds.
                            if (procPath.StartsWith(appDir, StringComparison.OrdinalIgnoreCase))
                            {
                                Console.WriteLine($"[UNINSTALL] Process durduruluyor: {proc.ProcessName} (PID:{proc.Id})");
                                proc.Kill(entireProcessTree: true);
                                proc.WaitForExit(3000);
                            }
                        }
                        catch { }
                    }
                    finally { proc.Dispose(); }
                }
            }
            catch { }
            }, cts.Token);

            // As in the pre-install path, the wait is capped at 15 seconds, followed by a
            // one-second pause for file handles to close.
            killTask.Wait(TimeSpan.FromSeconds(15));
            Thread.Sleep(1000);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[UNINSTALL] Process durdurma hatası (devam ediliyor): {ex.Message}");
        }
    }

    /// <summary>
    /// MSI komutlarını %SystemRoot%\System32\msiexec.exe olarak çöz
    /// (SYSTEM hesabının PATH'i bunu bulamayabilir)
    /// </summary>
    private static string ResolveFileName(string fileName)
    {
        // Only the exact names "msiexec.exe" and "msiexec" are rewritten; any other path,
        // including a full msiexec path, passes through unchanged.
        if (fileName.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("msiexec", StringComparison.OrdinalIgnoreCase))
        {
            return System.IO.Path.Combine(Environment.SystemDirectory, "msiexec.exe");
        }

        return fileName;
    }

    /// <summary>
    /// Sürücü paketini pnputil ile sessizce kurar. Kaynak ZIP ise geçici klasöre açar, INF'leri tarar;
    /// doğrudan .inf ise onu kurar.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> SurucuKurAsync(string dosyaYolu)
    {
        // Each call gets its own GUID-named temp folder, so extractions do not mix. The finally
        // block deletes it on every path; for a direct .inf it is never created, and the Exists
        // check skips the delete.
        var klasor = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mk-surucu-" + Guid.NewGuid().ToString("N"));
        try
        {
            var infler = new List<string>();
            if (dosyaYolu.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
            {
                infler.Add(dosyaYolu);
            }
            else
            {
                Directory.CreateDirectory(klasor);
                try
                {
                    // An extraction failure is reported with -1 before any pnputil run.
                    // overwriteFiles lets later entries replace earlier ones with the same path.
                    System.IO.Compression.ZipFile.ExtractToDirectory(dosyaYolu, klasor, overwriteFiles: true);
                }
                catch (Exception ex)
                {
                    return (-1, "Sürücü paketi açılamadı (ZIP bekleniyordu): " + MerkezKontrol.Shared.HataCevirici.Turkce(ex));
                }
                // INF files are collected from every subfolder of the extracted tree, and each one
                // gets its own pnputil call.
                infler.AddRange(Directory.GetFiles(klasor, "*.inf", System.IO.SearchOption.AllDirectories));
                if (infler.Count == 0)
                    return (-1, "Pakette .inf dosyası bulunamadı.");
            }

            int basarili = 0;
            var yenidenBaslatma = false;
            var satirlar = new List<string>();
            foreach (var inf in infler)
            {
                // /install asks pnputil to install the driver on matching devices in addition to
                // adding it to the driver store.
                var (code, output) = await RunProcessAsync("pnputil.exe",
                    "/add-driver \"" + inf + "\" /subdirs /install");
                // 3010 counts as installed and sets the restart flag. Other codes record the INF
                // name, the code and a 120-character output summary. For three INFs returning 0,
                // 3010 and 5, the result is (0, "2/3 sürücü kuruldu (yeniden başlatma gerekiyor) —
                // x.inf: kod 5 …").
                if (code == 0) basarili++;
                else if (code == 3010) { basarili++; yenidenBaslatma = true; }
                else satirlar.Add($"{System.IO.Path.GetFileName(inf)}: kod {code} " + Ozet(output));
                Console.WriteLine($"[DRIVER] {System.IO.Path.GetFileName(inf)} -> {code}");
            }

            // Partial success still returns exit code 0, so the caller's success check treats it
            // as installed, and per-INF failures appear only in the message.
            if (basarili == 0)
                return (-1, "Hiçbir sürücü kurulamadı. " + string.Join(" | ", satirlar));

            var mesaj = $"{basarili}/{infler.Count} sürücü kuruldu";
            if (yenidenBaslatma) mesaj += " (yeniden başlatma gerekiyor)";
            if (satirlar.Count > 0) mesaj += " — " + string.Join(" | ", satirlar);
            return (0, mesaj);
        }
        catch (Exception ex)
        {
            return (-1, "Sürücü kurulumu başarısız: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex));
        }
        finally
        {
            try { if (Directory.Exists(klasor)) Directory.Delete(klasor, true); } catch { }
        }
    }

    /// <summary>
    /// Line breaks become spaces and the text is cut to 120 characters, so each failure stays short
    /// in the joined message; empty or whitespace output gives "".
    /// </summary>
    private static string Ozet(string metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return "";
        var temiz = metin.Replace("\r", " ").Replace("\n", " ").Trim();
        return temiz.Length <= 120 ? temiz : temiz[..120];
    }

    /// <summary>
    /// Runs a command hidden, with redirected output, and waits up to ten minutes. It returns -1
    /// with a message when the process could not be started or timed out; otherwise it returns the
    /// real exit code, with stderr if it has any text and stdout otherwise.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> RunProcessAsync(
        string fileName, string args, string? calismaDizini = null)
    {
        // MSI komutlarını tam yol ile çalıştır (SYSTEM PATH sorunu)
        fileName = ResolveFileName(fileName);

        Console.WriteLine($"[INSTALLER] Komut: {fileName} {args}");
        Console.WriteLine($"[INSTALLER] Session0={Interop.SessionHelper.IsSession0()}, SYSTEM={Interop.SessionHelper.IsRunningAsSystem()}");
        // Çalışma dizini: çağıranın verdiği yerel dizin; yoksa veya UNC ise dosyanın kendi dizini.
        // Geçerli bir yerel dizin değilse System32 kullanılır.
        var wd = calismaDizini;
        // The working directory is the caller's local folder, or else the executable's own folder
        // when the caller's folder is missing or UNC. If the chosen folder does not exist,
        // System32 is used; for msiexec the executable folder is already System32 after
        // ResolveFileName.
        if (string.IsNullOrEmpty(wd) || wd.StartsWith(@"\\"))
            wd = System.IO.Path.GetDirectoryName(fileName);
        var psi = new ProcessStartInfo(fileName, args)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = (!string.IsNullOrEmpty(wd) && Directory.Exists(wd))
                ? wd
                : System.Environment.SystemDirectory,
        };

        // With UseShellExecute false, the file must be a path or a name found on PATH. Start
        // throws when it is missing, and that exception reaches the caller's catch.
        using var proc = Process.Start(psi);
        if (proc == null)
        {
            return (-1, "Süreç başlatılamadı");
        }

        // Both streams start draining before the wait, so a process that fills one pipe buffer
        // does not stall while the agent waits for it to exit.
        var stdout = proc.StandardOutput.ReadToEndAsync();
        var stderr = proc.StandardError.ReadToEndAsync();
        // WaitForExit blocks, so it runs on a pool thread and the caller's await stays free;
        // 600000 ms is ten minutes.
        var finished = await Task.Run(() => proc.WaitForExit(600000)); // 10 dk
        if (!finished)
        {
            Console.WriteLine($"[INSTALLER] Timeout (10dk), process sonlandırılıyor: PID={proc.Id}");
            // On timeout the whole process tree is killed, and any partial output is dropped in
            // favour of the timeout message.
            try { proc.Kill(entireProcessTree: true); } catch { }
            return (-1, "Kurulum zaman aşımına uğradı (10 dakika)");
        }

        var output = await stdout;
        var err = await stderr;

        Console.WriteLine($"[INSTALLER] Tamamlandı: ExitCode={proc.ExitCode}");
        return (proc.ExitCode, string.IsNullOrEmpty(err) ? output : err);
    }

    // === Win32 P/Invoke for MSI ProductCode extraction ===
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiOpenDatabase(string szDatabasePath, int szPersist, out IntPtr phDatabase);

    /// <summary>
    /// Each of these MSI functions returns 0 on success, which is the test GetMsiProductCode
    /// applies after every call. Handles from MsiOpenDatabase, MsiDatabaseOpenView and MsiViewFetch
    /// are released with MsiCloseHandle.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiDatabaseOpenView(IntPtr hDatabase, string szQuery, out IntPtr phView);

    [DllImport("msi.dll")]
    private static extern int MsiViewExecute(IntPtr hView, IntPtr hRecord);

    [DllImport("msi.dll")]
    private static extern int MsiViewFetch(IntPtr hView, out IntPtr phRecord);

    /// <summary>
    /// pcchValueBuf passes the buffer size in characters and receives the number of characters
    /// copied.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiRecordGetString(IntPtr hRecord, uint iField, char[] szValueBuf, ref uint pcchValueBuf);

    [DllImport("msi.dll")]
    private static extern int MsiCloseHandle(IntPtr hAny);

    // === Pre-install kill/stop maps ===
    private static readonly Dictionary<string, string[]> _preInstallKillMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["chrome"] = new[] { "chrome", "chromedriver", "chrome_installer", "GoogleUpdate", "GoogleCrashHandler", "GoogleUpdateCore", "updater", "setup" },
        ["firefox"] = new[] { "firefox", "plugin-container", "updater", "maintenanceservice" },
        ["edge"] = new[] { "msedge", "msedgewebview2", "MicrosoftEdgeUpdate" },
        ["teams"] = new[] { "Teams", "ms-teams" },
        ["zoom"] = new[] { "Zoom", "ZoomOutlookIMPlugin", "CptHost" },
        ["vlc"] = new[] { "vlc" },
        ["notepad++"] = new[] { "notepad++" },
        ["7-zip"] = new[] { "7zFM", "7zG", "7z" },
        ["winrar"] = new[] { "WinRAR", "Rar", "UnRAR" },
        ["acrobat"] = new[] { "AcroRd32", "Acrobat", "AdobeARM", "AdobeCollabSync" },
        ["foxit"] = new[] { "FoxitPDFReader", "FoxitReader", "FoxitPDFEditor" },
        ["forticlient"] = new[] { "FortiClient", "FortiTray", "FortiSSLVPNdaemon", "FCDBLog" },
        ["anydesk"] = new[] { "AnyDesk" },
        ["putty"] = new[] { "putty", "pageant", "plink" },
        ["winscp"] = new[] { "WinSCP" },
        ["filezilla"] = new[] { "filezilla" },
        ["git"] = new[] { "git", "git-bash", "git-cmd", "gitk" },
        ["python"] = new[] { "python", "pythonw" },
        ["node"] = new[] { "node", "npm" },
        ["java"] = new[] { "java", "javaw", "javaws" },
        ["libreoffice"] = new[] { "soffice", "soffice.bin" },
        ["openoffice"] = new[] { "soffice", "soffice.bin" },
        ["sophos"] = new[] { "SavService", "SAVAdminService", "swi_service" },
        ["kaspersky"] = new[] { "avp", "avpui" },
        ["eset"] = new[] { "ekrn", "egui" }
    };

    /// <summary>
    /// Keys in both maps are substrings matched against installer file names by
    /// KillRelatedProcessesBeforeInstall, and both dictionaries ignore case. The process map lists
    /// names without ".exe", and a key appears in this map only when services should be stopped as
    /// well.
    /// </summary>
    private static readonly Dictionary<string, string[]> _preInstallServiceMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["chrome"] = new[] { "gupdate", "gupdatem", "GoogleChromeElevationService", "GoogleUpdaterService", "GoogleUpdaterInternalService" },
        ["firefox"] = new[] { "MozillaMaintenance" },
        ["edge"] = new[] { "edgeupdate", "edgeupdatem", "MicrosoftEdgeElevationService" },
        ["forticlient"] = new[] { "FortiClientService" }
    };
}
