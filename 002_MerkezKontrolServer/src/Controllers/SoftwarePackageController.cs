/*
 * Provides the HTTP API for installer packages and their deployment to agents. A package is either
 * uploaded into a repository folder beside the application binaries or registered by network path.
 * For MSI files, product metadata is read to fill in detection rules. The API also browses shares
 * and drives to pick installers, manages auxiliary files copied with a package, creates deployment
 * tasks, and guesses silent-install switches from installer contents. Packages are soft-deleted
 * through IsActive, and the agent-facing endpoints refuse inactive ones. CreateTask stores a
 * serialized KuyrukYuku message in each pending deployment row, and the task, deployment and
 * cancel endpoints narrow their rows to the caller's facilities through KapsamServisi.
 */
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Controllers;

/// <summary>
/// The class attributes apply to every action. The actions marked AllowAnonymous opt out of
/// [Authorize] and carry RequireAgentSecret instead; they are the endpoints agents call.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
[MerkezKontrol.Server.Security.RequirePermission("software.view")]
public sealed class SoftwarePackageController : ControllerBase
{
    private readonly MerkezKontrolDbContext _db;
    private readonly ILogger<SoftwarePackageController> _logger;
    private readonly IConfiguration _config;
    /// <summary>
    /// Static and shared by all requests. Every stored upload and auxiliary file name is joined to
    /// this folder, so the files live under the application's base directory.
    /// </summary>
    private static readonly string RepoPath = Path.Combine(AppContext.BaseDirectory, "SoftwareRepo");

    public SoftwarePackageController(MerkezKontrolDbContext db, ILogger<SoftwarePackageController> logger, IConfiguration config)
    {
        _db = db;
        _logger = logger;
        _config = config;
        // Controllers are created per request, so this runs on each request. It is a no-op once
        // the folder exists, and it ensures the File.Create calls in Upload and EkDosyaYukle find
        // their directory.
        Directory.CreateDirectory(RepoPath);
    }

    // --- Paket Yönetimi ---

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        // Soft-deleted packages (IsActive false) are left out, and the list is sorted by name.
        var list = await _db.SoftwarePackages.Where(p => p.IsActive).OrderBy(p => p.Name).ToListAsync();
        return Ok(list);
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> Get(int id)
    {
        // FindAsync by primary key, with no IsActive check, so a soft-deleted package is still
        // returned here.
        var pkg = await _db.SoftwarePackages.FindAsync(id);
        return pkg is null ? NotFound() : Ok(pkg);
    }

    /// <summary>Ajan tarafı: self-service olarak işaretli paketleri listele</summary>
    [AllowAnonymous]
    [MerkezKontrol.Server.Security.RequireAgentSecret]
    [HttpGet("self-service")]
    public async Task<IActionResult> GetSelfService()
    {
        // Agents see only packages that are both active and flagged self-service, sorted by name.
        var list = await _db.SoftwarePackages.Where(p => p.IsActive && p.IsSelfService).OrderBy(p => p.Name).ToListAsync();
        return Ok(list);
    }

    [HttpPost("upload")]
    [RequestSizeLimit(2_000_000_000)] // 2GB max
    [RequestFormLimits(MultipartBodyLengthLimit = 2_000_000_000)]
    [MerkezKontrol.Server.Security.RequirePermission("software.manage")]
    public async Task<IActionResult> Upload([FromForm] IFormFile file, [FromForm] string metadata)
    {
        // Rejecting an empty or missing file happens before anything is written to RepoPath.
        if (file is null || file.Length == 0) return BadRequest("Dosya bulunamadı.");

        SoftwarePackageEntity meta;
        // The metadata JSON is read into the entity type only to borrow its fields, and property
        // names match case-insensitively. A literal JSON null yields an empty entity through ??
        // new(), while malformed JSON returns 400 before the file is saved.
        try { meta = JsonSerializer.Deserialize<SoftwarePackageEntity>(metadata, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new(); }
        catch { return BadRequest("Geçersiz metadata."); }

        // The stored name is a 32-hex-digit GUID ("N" format) plus an underscore and the client's
        // bare file name; Path.GetFileName drops any directory part the client sent. For example,
        // "C:\tmp\setup.exe" becomes "<32 hex>_setup.exe". Download later strips everything up to
        // the first underscore to recover "setup.exe".
        var safeFileName = $"{Guid.NewGuid():N}_{Path.GetFileName(file.FileName)}";
        var fullPath = Path.Combine(RepoPath, safeFileName);

        // The whole upload is copied to disk before the row is built, because the MSI reader below
        // needs the file at fullPath.
        await using (var stream = System.IO.File.Create(fullPath))
            await file.CopyToAsync(stream);

        // Blank metadata fields fall back to fixed defaults: name from the file name without
        // extension, category "Genel", silent args "/S" and installer type "EXE". This applies to
        // an uploaded .msi too, since only AddFromNetwork picks defaults from the extension. The
        // detection fields are filled in after the MSI step.
        var package = new SoftwarePackageEntity
        {
            Name = string.IsNullOrWhiteSpace(meta.Name) ? Path.GetFileNameWithoutExtension(file.FileName) : meta.Name,
            Version = meta.Version, Description = meta.Description, Category = string.IsNullOrWhiteSpace(meta.Category) ? "Genel" : meta.Category,
            FileName = safeFileName, FileSize = file.Length,
            SilentInstallArgs = string.IsNullOrWhiteSpace(meta.SilentInstallArgs) ? "/S" : meta.SilentInstallArgs,
            InstallerType = string.IsNullOrWhiteSpace(meta.InstallerType) ? "EXE" : meta.InstallerType.ToUpperInvariant(),
            IsSelfService = meta.IsSelfService, RequiresRestart = meta.RequiresRestart,
            IsActive = true, UploadedBy = string.IsNullOrWhiteSpace(meta.UploadedBy) ? "IT Admin" : meta.UploadedBy, CreatedAt = DateTimeOffset.UtcNow
        };

        // The MSI branch is chosen by the client's file name extension, not by InstallerType. A
        // read failure is only logged, and the upload still succeeds with whatever the metadata
        // supplied.
        if (file.FileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var info = MsiHelper.ReadMsiProperties(fullPath);
                // A found ProductCode replaces any detection rule. ProductName is used only when
                // the caller gave no name, and ProductVersion fills Version and DetectionVersion
                // only when they are still blank.
                if (!string.IsNullOrEmpty(info.ProductCode))
                { package.DetectionType = "ProductCode"; package.DetectionValue = info.ProductCode; }
                if (!string.IsNullOrEmpty(info.ProductName) && string.IsNullOrWhiteSpace(meta.Name))
                    package.Name = info.ProductName;
                if (!string.IsNullOrEmpty(info.ProductVersion))
                {
                    if (string.IsNullOrWhiteSpace(package.Version)) package.Version = info.ProductVersion;
                    if (string.IsNullOrWhiteSpace(package.DetectionVersion)) package.DetectionVersion = info.ProductVersion;
                }
                _logger.LogInformation("MSI bilgisi: ProductCode={Code}, Name={Name}, Version={Ver}", info.ProductCode, info.ProductName, info.ProductVersion);
            }
            catch (Exception ex) { _logger.LogWarning(ex, "MSI bilgisi okunamadı: {File}", file.FileName); }
        }

        // These fallbacks run after the MSI step, so a ProductCode read from the file wins over
        // metadata values. With neither present, detection becomes "Name" with an empty value.
        if (string.IsNullOrWhiteSpace(package.DetectionType)) package.DetectionType = meta.DetectionType ?? "Name";
        if (string.IsNullOrWhiteSpace(package.DetectionValue)) package.DetectionValue = meta.DetectionValue ?? "";

        _db.SoftwarePackages.Add(package);
        // Saving assigns the package Id, which Download and CreateTask later use in URLs.
        await _db.SaveChangesAsync();
        _logger.LogInformation("Yazılım paketi yüklendi: {Name} ({FileName})", package.Name, package.FileName);
        return Ok(package);
    }

    [HttpPost("add-network")]
    [MerkezKontrol.Server.Security.RequirePermission("software.manage")]
    public async Task<IActionResult> AddFromNetwork([FromBody] NetworkPackageDto dto)
    {
        // Only the path is required; every other DTO field has a fallback below.
        if (string.IsNullOrWhiteSpace(dto.NetworkPath)) return BadRequest("Ağ yolu belirtilmedi.");

        long fileSize = 0;
        var fileName = Path.GetFileName(dto.NetworkPath);
        // The existence and size check runs under the server process identity. An unreachable or
        // missing path leaves the size at 0, any exception is swallowed, and the package is still
        // registered.
        try { if (System.IO.File.Exists(dto.NetworkPath)) fileSize = new FileInfo(dto.NetworkPath).Length; } catch { }

        // Installer türünü dosya uzantısından otomatik belirle
        var ext = Path.GetExtension(dto.NetworkPath).ToLowerInvariant();
        // When no type is given, ".msi" maps to "MSI" and every other extension to "EXE". An
        // explicit type is upper-cased, so "msi" is stored as "MSI", which FixDetection's exact
        // comparison relies on.
        var installerType = string.IsNullOrWhiteSpace(dto.InstallerType)
            ? (ext == ".msi" ? "MSI" : "EXE")
            : dto.InstallerType.ToUpperInvariant();

        // Sessiz parametreleri boşsa varsayılan ata
        var silentArgs = dto.SilentInstallArgs;
        if (string.IsNullOrWhiteSpace(silentArgs))
        {
            // For example, a blank argument on "\\srv\apps\tool.msi" becomes "/quiet /norestart",
            // and on "tool.exe" it becomes "/S".
            silentArgs = ext == ".msi" ? "/quiet /norestart" : "/S";
        }

        // Here FileName is the bare name on the share, not a repository name. NetworkPath is what
        // CreateTask hands to agents whenever it is set.
        var package = new SoftwarePackageEntity
        {
            Name = string.IsNullOrWhiteSpace(dto.Name) ? Path.GetFileNameWithoutExtension(fileName) : dto.Name,
            Version = dto.Version ?? "", Description = dto.Description ?? "",
            Category = string.IsNullOrWhiteSpace(dto.Category) ? "Genel" : dto.Category,
            FileName = fileName, FileSize = fileSize, NetworkPath = dto.NetworkPath,
            SilentInstallArgs = silentArgs,
            InstallerType = installerType,
            IsSelfService = dto.IsSelfService, RequiresRestart = dto.RequiresRestart,
            IsActive = true, UploadedBy = string.IsNullOrWhiteSpace(dto.UploadedBy) ? "IT Admin" : dto.UploadedBy, CreatedAt = DateTimeOffset.UtcNow
        };

        // MSI ise MSI veritabanını oku: ProductCode ve ProductVersion al
        if (ext == ".msi" && System.IO.File.Exists(dto.NetworkPath))
        {
            // The MSI read follows the same rules as in Upload: ProductCode overrides detection,
            // and name and version fill only blanks. A failure only logs a warning.
            try
            {
                var msiInfo = MsiHelper.ReadMsiProperties(dto.NetworkPath);
                if (!string.IsNullOrEmpty(msiInfo.ProductCode))
                {
                    package.DetectionType = "ProductCode";
                    package.DetectionValue = msiInfo.ProductCode;
                }
                // Ürün adından otomatik isim çıkar (kullanıcı isim girmediyse)
                if (!string.IsNullOrEmpty(msiInfo.ProductName) && string.IsNullOrWhiteSpace(dto.Name))
                    package.Name = msiInfo.ProductName;
                // Sürüm bilgisi
                if (!string.IsNullOrEmpty(msiInfo.ProductVersion))
                {
                    if (string.IsNullOrWhiteSpace(package.Version))
                        package.Version = msiInfo.ProductVersion;
                    if (string.IsNullOrWhiteSpace(package.DetectionVersion))
                        package.DetectionVersion = msiInfo.ProductVersion;
                }
            }
            catch (Exception ex) { _logger.LogWarning(ex, "MSI bilgisi okunamadı: {Path}", dto.NetworkPath); }
        }

        // These are applied last, so MSI-derived detection takes precedence over values in the
        // DTO.
        if (string.IsNullOrWhiteSpace(package.DetectionType)) package.DetectionType = dto.DetectionType ?? "Name";
        if (string.IsNullOrWhiteSpace(package.DetectionValue)) package.DetectionValue = dto.DetectionValue ?? "";

        _db.SoftwarePackages.Add(package);
        await _db.SaveChangesAsync();
        _logger.LogInformation("Ağ paylaşımından yazılım eklendi: {Name} ({Path})", package.Name, package.NetworkPath);
        return Ok(package);
    }

    /// <summary>Ağ paylaşımı gezini - kök erişim noktalarını VEYA belirtilen yoldaki alt klasörleri/dosyaları döndürür</summary>
    [HttpGet("browse-network")]
    [MerkezKontrol.Server.Security.RequirePermission("software.manage")]
    public IActionResult BrowseNetwork([FromQuery] string? path)
    {
        // Each entry is an anonymous object with name, fullPath, isDirectory and size. A plain
        // directory listing puts directories first, then files.
        var results = new List<object>();
        try
        {
            // With no path, the root view is built from the saved share list followed by the ready
            // local drives.
            if (string.IsNullOrWhiteSpace(path))
            {
                // Kök: ayarlardaki ağ yolları + sürücüler
                var savedPaths = _db.AppSettings.Where(s => s.Key == "SoftwareSharePaths").Select(s => s.Value).FirstOrDefault();
                // The setting is a semicolon-separated list, and empty segments are dropped:
                // "\\srv\a;;\\srv\b" gives two candidates. Only those that currently exist as
                // directories are listed.
                if (!string.IsNullOrEmpty(savedPaths))
                {
                    var knownPaths = savedPaths.Split(';', StringSplitOptions.RemoveEmptyEntries);
                    foreach (var p in knownPaths)
                    {
                        if (Directory.Exists(p))
                            results.Add(new { name = p, fullPath = p, isDirectory = true, size = 0L });
                    }
                }

                // Drives that are not ready, such as an empty optical drive, are skipped. Labels
                // look like "Z:\ (Ağ)" for a network drive, or "C:\ (Yerel Disk)" for a fixed disk
                // without a volume label.
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
                {
                    var label = drive.DriveType switch { DriveType.Network => drive.Name + " (Ağ)", DriveType.Removable => drive.Name + " (USB)", DriveType.CDRom => drive.Name + " (CD/DVD)", _ => drive.Name + " (" + (string.IsNullOrEmpty(drive.VolumeLabel) ? "Yerel Disk" : drive.VolumeLabel) + ")" };
                    results.Add(new { name = label, fullPath = drive.RootDirectory.FullName, isDirectory = true, size = 0L });
                }
                return Ok(results);
            }

            // Trailing backslashes are trimmed so that "\\srv\" is treated the same as "\\srv",
            // which is server level.
            var cleaned = path.TrimEnd('\\');

            // SSRF koruması: ağ yolu (\\) sorgularında girilen sunucu adını
            // sınırlı bir desen ile doğrula - iç harita/port taramasını önle
            if (cleaned.StartsWith(@"\\"))
            {
                // The host is the first segment after the leading "\\": "\\files01\apps" gives
                // "files01". It must be 1 to 64 characters of letters, digits, dot, underscore or
                // hyphen, or the request gets 400.
                var rawHost = cleaned.Substring(2).Split('\\')[0];
                if (!System.Text.RegularExpressions.Regex.IsMatch(rawHost, @"^[A-Za-z0-9._-]{1,64}$"))
                    return BadRequest(new { error = "Geçersiz sunucu adı." });
            }

            // UNC \\SERVER seviyesi: NetShareEnum + fallback net view
            if (cleaned.StartsWith(@"\\") && !cleaned.Substring(2).Contains('\\'))
            {
                // No further backslash after the host means server level, so shares are listed
                // rather than directories.
                var shares = EnumNetShares(cleaned);
                foreach (var s in shares)
                {
                    var fp = cleaned + "\\" + s;
                    results.Add(new { name = s, fullPath = fp, isDirectory = true, size = 0L });
                }

                // The "net view" fallback runs only when NetShareEnum returned no shares, whether
                // because the call failed or because the server exposes none.
                if (results.Count == 0)
                {
                    try
                    {
                        // Her argüman ayrı ayrı geçirilir.
                        var psi0 = new System.Diagnostics.ProcessStartInfo("net") { RedirectStandardOutput = true, CreateNoWindow = true, UseShellExecute = false };
                        // Passing the path through ArgumentList keeps it a single argument even if
                        // it contains spaces.
                        psi0.ArgumentList.Add("view");
                        psi0.ArgumentList.Add(cleaned);
                        using var proc = System.Diagnostics.Process.Start(psi0);
                        if (proc != null)
                        {
                            // ReadToEnd blocks until the process closes its output, so the
                            // 5-second WaitForExit limit only starts after all output has been
                            // read.
                            var output = proc.StandardOutput.ReadToEnd();
                            proc.WaitForExit(5000);
                            foreach (var line in output.Split('\n'))
                            {
                                var trimmed = line.Trim();
                                // Blank lines, separator lines, and header or footer lines in
                                // English or Turkish are skipped. The first space-separated token
                                // is taken as the share name, so a share name containing spaces is
                                // cut at its first space.
                                if (trimmed.Length > 0 && !trimmed.StartsWith("--") && !trimmed.StartsWith("Shared") && !trimmed.StartsWith("Paylaş") && !trimmed.StartsWith("The command") && !trimmed.StartsWith("Komut"))
                                {
                                    var shareName = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                                    // Names ending in "$" (hidden and administrative shares) are
                                    // excluded, matching the filter in EnumNetShares.
                                    if (!string.IsNullOrEmpty(shareName) && !shareName.EndsWith("$"))
                                    {
                                        var fp = cleaned + "\\" + shareName;
                                        // dynamic reads fullPath from the anonymous objects so the
                                        // same share is not added twice.
                                        if (!results.Any(r => ((dynamic)r).fullPath == fp))
                                            results.Add(new { name = shareName, fullPath = fp, isDirectory = true, size = 0L });
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }

                return Ok(results);
            }

            // A path that does not exist, or cannot be seen by the server, yields an empty list
            // with 200 rather than 404.
            if (!Directory.Exists(path)) return Ok(results);

            foreach (var dir in Directory.GetDirectories(path))
            {
                var di = new DirectoryInfo(dir);
                results.Add(new { name = di.Name, fullPath = di.FullName, isDirectory = true, size = 0L });
            }

            // Only installer-like extensions are listed: .msi, .exe, .msp and .zip, compared in
            // lower case.
            foreach (var file in Directory.GetFiles(path))
            {
                var fi = new FileInfo(file);
                var ext = fi.Extension.ToLowerInvariant();
                if (ext is ".msi" or ".exe" or ".msp" or ".zip")
                    results.Add(new { name = fi.Name, fullPath = fi.FullName, isDirectory = false, size = fi.Length });
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Ağ yolu taranamadı: {Path}", path); }
        // Any exception, such as access denied partway through enumeration, is logged, and the
        // entries collected so far are returned with 200.
        return Ok(results);
    }

    /// <summary>
    /// Windows Netapi32 import. The server name is passed as a UNC string such as "\\srv".
    /// </summary>
    [System.Runtime.InteropServices.DllImport("Netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int NetShareEnum(string? serverName, int level, out IntPtr bufPtr, int prefMaxLen, out int entriesRead, out int totalEntries, ref int resumeHandle);

    [System.Runtime.InteropServices.DllImport("Netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    /// <summary>
    /// Must match the native SHARE_INFO_1 layout of a name pointer, a type DWORD and a remark
    /// pointer, in that order, because EnumNetShares steps through the native array by this
    /// struct's size.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct SHARE_INFO_1
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string shi1_netname;
        public uint shi1_type;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string shi1_remark;
    }

    /// <summary>
    /// Level 1 with a preferred maximum length of -1 asks for all entries in one buffer, so
    /// resumeHandle is never reused. Any nonzero status or null buffer returns an empty list, which
    /// sends BrowseNetwork to its "net view" fallback.
    /// </summary>
    private static List<string> EnumNetShares(string server)
    {
        var result = new List<string>();
        int resume = 0;
        var res = NetShareEnum(server, 1, out var buf, -1, out int read, out int total, ref resume);
        if (res != 0 || buf == IntPtr.Zero) return result;
        // The native buffer is freed in finally, so it is released even if marshaling an entry
        // throws.
        try
        {
            var ptr = buf;
            var structSize = System.Runtime.InteropServices.Marshal.SizeOf<SHARE_INFO_1>();
            for (int i = 0; i < read; i++)
            {
                var info = System.Runtime.InteropServices.Marshal.PtrToStructure<SHARE_INFO_1>(ptr);
                // Type 0 is a plain disk share. Printer and IPC shares, and names ending in "$",
                // are left out.
                if (info.shi1_type == 0 && !info.shi1_netname.EndsWith("$"))
                    result.Add(info.shi1_netname);
                // Advances to the next contiguous entry. Only the first "read" entries are
                // visited, not totalEntries.
                ptr = IntPtr.Add(ptr, structSize);
            }
        }
        finally { NetApiBufferFree(buf); }
        return result;
    }

    [HttpPost("share-paths")]
    [MerkezKontrol.Server.Security.RequirePermission("software.manage")]
    public async Task<IActionResult> SaveSharePaths([FromBody] SharePathsDto dto)
    {
        // Upsert on the single key "SoftwareSharePaths". The value is stored exactly as sent, and
        // BrowseNetwork later splits it on ';'.
        var setting = await _db.AppSettings.FindAsync("SoftwareSharePaths");
        if (setting is not null) setting.Value = dto.Paths;
        else _db.AppSettings.Add(new AppSettingEntity { Key = "SoftwareSharePaths", Value = dto.Paths });
        await _db.SaveChangesAsync();
        return Ok();
    }

    [HttpGet("share-paths")]
    public async Task<IActionResult> GetSharePaths()
    {
        var setting = await _db.AppSettings.FindAsync("SoftwareSharePaths");
        // An unset key returns an empty string rather than null or 404.
        return Ok(new { paths = setting?.Value ?? "" });
    }

    [HttpPut("{id}")]
    [MerkezKontrol.Server.Security.RequirePermission("software.manage")]
    public async Task<IActionResult> Update(int id, [FromBody] NetworkPackageDto dto)
    {
        // Update rules differ by field. Name, Category, SilentInstallArgs, InstallerType and
        // NetworkPath change only when non-blank. Version, Description, DetectionValue and
        // DetectionVersion change whenever they are non-null, so "" clears them. DetectionType
        // changes whenever it is non-null. The two flags are always copied, so a client must send
        // their current values to keep them.
        var package = await _db.SoftwarePackages.FindAsync(id);
        if (package is null) return NotFound();
        if (!string.IsNullOrWhiteSpace(dto.Name)) package.Name = dto.Name;
        package.Version = dto.Version ?? package.Version;
        package.Description = dto.Description ?? package.Description;
        if (!string.IsNullOrWhiteSpace(dto.Category)) package.Category = dto.Category;
        if (!string.IsNullOrWhiteSpace(dto.SilentInstallArgs)) package.SilentInstallArgs = dto.SilentInstallArgs;
        if (!string.IsNullOrWhiteSpace(dto.InstallerType)) package.InstallerType = dto.InstallerType.ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(dto.NetworkPath)) package.NetworkPath = dto.NetworkPath;
        package.IsSelfService = dto.IsSelfService; package.RequiresRestart = dto.RequiresRestart;
        if (dto.DetectionType is not null) package.DetectionType = dto.DetectionType;
        package.DetectionValue = dto.DetectionValue ?? package.DetectionValue;
        package.DetectionVersion = dto.DetectionVersion ?? package.DetectionVersion;
        await _db.SaveChangesAsync();
        return Ok(package);
    }

    /// <summary>Tüm MSI paketlerinin algılama kuralını MSI'den yeniden oku</summary>
    [HttpPost("fix-detection")]
    [MerkezKontrol.Server.Security.RequirePermission("software.manage")]
    public async Task<IActionResult> FixDetection()
    {
        // Picks active MSI packages whose detection is still name-based or has no value.
        // InstallerType must equal "MSI" exactly, which holds for values stored upper-cased by
        // Upload and AddFromNetwork.
        var packages = await _db.SoftwarePackages.Where(p => p.IsActive && p.InstallerType == "MSI" && (p.DetectionType == "Name" || string.IsNullOrEmpty(p.DetectionValue))).ToListAsync();
        int fixed_ = 0;
        foreach (var pkg in packages)
        {
            string? msiPath = null;
            // The network path is preferred when it exists; otherwise the file of that name in
            // RepoPath is tried. With neither present, the package is skipped without a log entry.
            if (!string.IsNullOrEmpty(pkg.NetworkPath) && System.IO.File.Exists(pkg.NetworkPath))
                msiPath = pkg.NetworkPath;
            else if (!string.IsNullOrEmpty(pkg.FileName))
            {
                var repoPath = Path.Combine(RepoPath, pkg.FileName);
                if (System.IO.File.Exists(repoPath)) msiPath = repoPath;
            }
            if (msiPath != null)
            {
                try
                {
                    var info = MsiHelper.ReadMsiProperties(msiPath);
                    // A package counts as fixed only when a ProductCode was read. ProductVersion
                    // fills DetectionVersion and Version only where they are empty.
                    if (!string.IsNullOrEmpty(info.ProductCode))
                    {
                        pkg.DetectionType = "ProductCode";
                        pkg.DetectionValue = info.ProductCode;
                        if (!string.IsNullOrEmpty(info.ProductVersion) && string.IsNullOrEmpty(pkg.DetectionVersion))
                            pkg.DetectionVersion = info.ProductVersion;
                        if (!string.IsNullOrEmpty(info.ProductVersion) && string.IsNullOrEmpty(pkg.Version))
                            pkg.Version = info.ProductVersion;
                        fixed_++;
                        _logger.LogInformation("[FIX-DETECT] {Name}: ProductCode={Code}", pkg.Name, info.ProductCode);
                    }
                }
                catch (Exception ex) { _logger.LogWarning(ex, "[FIX-DETECT] MSI okunamadı: {Name}", pkg.Name); }
            }
        }
        // A single save covers every changed package. The response reports candidates as total and
        // ProductCode updates as fixed; for example {total: 5, fixed: 3} means two were unreadable
        // or had no ProductCode.
        await _db.SaveChangesAsync();
        return Ok(new { total = packages.Count, @fixed = fixed_ });
    }

    [HttpDelete("{id}")]
    [MerkezKontrol.Server.Security.RequirePermission("software.manage")]
    public async Task<IActionResult> Delete(int id)
    {
        // The row is soft-deleted first and only then is the repository file considered. A missing
        // id returns 404 before anything changes.
        var entity = await _db.SoftwarePackages.FindAsync(id);
        if (entity is null) return NotFound();
        var dosyaAdi = entity.FileName;
        entity.IsActive = false; // Soft delete
        await _db.SaveChangesAsync();
        // Kurulum dosyasını sunucudan da sil (başka paket aynı dosyayı kullanmıyorsa)
        if (!string.IsNullOrWhiteSpace(dosyaAdi))
        {
            // Any other row with the same FileName keeps the file, inactive rows included.
            // Uploaded names carry a GUID prefix, so a match is normally another registration of
            // the same stored name.
            var bastakiKullanan = await _db.SoftwarePackages.AnyAsync(p => p.Id != id && p.FileName == dosyaAdi);
            if (!bastakiKullanan)
            {
                try
                {
                    // GetFileName keeps the deletion inside RepoPath. For a network package this
                    // targets a repository file with the share file's bare name, if one exists. A
                    // delete failure is only logged, and the response is still 200.
                    var dosyaYolu = Path.Combine(RepoPath, Path.GetFileName(dosyaAdi));
                    if (System.IO.File.Exists(dosyaYolu)) System.IO.File.Delete(dosyaYolu);
                }
                catch (Exception ex) { _logger.LogWarning(ex, "[PAKET] Kurulum dosyasi silinemedi: {Dosya}", dosyaAdi); }
            }
        }
        return Ok();
    }

    // --- MSI Bileşen Seçimi ---

    /// <summary>Bir paketin MSI dosyasındaki özellik bileşenlerini (tam/minimum vb.)
    /// okur. Bileşen özelliği olmayan MSI'lerde liste boş döner ve arayüz bunu
    /// "Bu paket seçim desteklemiyor" diye gösterir.</summary>
    [HttpGet("{id:int}/msi-bilesenler")]
    public async Task<IActionResult> MsiBilesenler(int id)
    {
        // AsNoTracking is used because nothing is written, and the request's abort token cancels
        // the lookup.
        var paket = await _db.SoftwarePackages.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == id, HttpContext.RequestAborted);
        if (paket is null) return NotFound();
        // The MSI check uses the stored FileName extension. Every "not supported" case returns 200
        // with destekleniyor false and a reason, never an HTTP error.
        if (!paket.FileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            return Ok(new { destekleniyor = false, neden = "Bu paket MSI değil; bileşen listesi yalnızca MSI'de vardır.", bilesenler = Array.Empty<object>() });

        // The full path is normalised and must stay under RepoPath. Only the bare file name is
        // used, so a network-path package is also looked up in the repository by that name.
        var yol = Path.GetFullPath(Path.Combine(RepoPath, Path.GetFileName(paket.FileName)));
        if (!yol.StartsWith(Path.GetFullPath(RepoPath), StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(yol))
            return Ok(new { destekleniyor = false, neden = "Paket dosyası depoda bulunamadı.", bilesenler = Array.Empty<object>() });

        List<MsiBilesen> liste;
        // A read failure is converted by HataCevirici.Turkce into the neden text, and no exception
        // reaches the client.
        try { liste = MsiHelper.BilesenleriOku(yol); }
        catch (Exception ex) { return Ok(new { destekleniyor = false, neden = "MSI okunamadı: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex), bilesenler = Array.Empty<object>() }); }

        if (liste.Count == 0)
            return Ok(new { destekleniyor = false, neden = "MSI bir bileşen listesi taşımıyor.", bilesenler = Array.Empty<object>() });

        // baslik falls back to Ad when blank, and atlanabilir is true for any Seviye above 0; a
        // level of 0 marks an entry as not skippable.
        return Ok(new
        {
            destekleniyor = true,
            neden = "",
            bilesenler = liste.Select(b => new {
                ad = b.Ad, ust = b.Ust, gorunur = b.Gorunur, seviye = b.Seviye,
                baslik = string.IsNullOrWhiteSpace(b.Baslik) ? b.Ad : b.Baslik,
                aciklama = b.Aciklama,
                atlanabilir = b.Seviye > 0
            })
        });
    }

    // --- Paket Ekleri (yardımcı dosyalar) ---

    /// <summary>Panel/ajan: paketin kurulumla kopyalanacak ek dosyaları.</summary>
    [AllowAnonymous]
    [MerkezKontrol.Server.Security.RequireAgentSecret]
    [HttpGet("{id:int}/ek-dosyalar/ajan")]
    public async Task<IActionResult> AjanEkDosyalar(int id)
    {
        // Agents get no list for a missing or soft-deleted package. The panel's EkDosyalar
        // endpoint does not check IsActive.
        var paket = await _db.SoftwarePackages.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id);
        if (paket is null || !paket.IsActive) return NotFound();
        // Ordered by Id. The projection omits size and creation fields, and the agent downloads
        // each entry by its Id through EkDosyaIndir.
        var liste = await _db.SoftwarePackageFiles.AsNoTracking()
            .Where(f => f.PackageId == id).OrderBy(f => f.Id)
            .Select(f => new { f.Id, f.FileName, f.TargetPath, f.CopyPhase, f.Overwrite })
            .ToListAsync();
        return Ok(liste);
    }

    /// <summary>Panel: paketin ek dosyaları (yükleme ekranı için)</summary>
    [HttpGet("{id:int}/ek-dosyalar")]
    public async Task<IActionResult> EkDosyalar(int id)
    {
        // Same rows as the agent list, plus size and creator fields for the panel, with no package
        // or IsActive check.
        var liste = await _db.SoftwarePackageFiles.AsNoTracking()
            .Where(f => f.PackageId == id).OrderBy(f => f.Id)
            .Select(f => new { f.Id, f.FileName, f.FileSize, f.TargetPath, f.CopyPhase, f.Overwrite, f.CreatedAt, f.CreatedBy })
            .ToListAsync();
        return Ok(liste);
    }

    [HttpPost("{id:int}/ek-dosya")]
    [RequestSizeLimit(200_000_000)] [RequestFormLimits(MultipartBodyLengthLimit = 200_000_000)]
    [MerkezKontrol.Server.Security.RequirePermission("software.manage")]
    public async Task<IActionResult> EkDosyaYukle(int id, [FromForm] IFormFile file, [FromForm] string? targetPath,
            [FromForm] string? copyPhase = null, [FromForm] bool overwrite = true)
    {
        // The file and an active package are both checked before anything is written to disk.
        if (file is null || file.Length == 0) return BadRequest(new { error = "Dosya bulunamadı." });
        var paket = await _db.SoftwarePackages.FindAsync(id);
        if (paket is null || !paket.IsActive) return NotFound(new { error = "Paket bulunamadı." });

        // Only a trimmed, case-insensitive "once" keeps that phase. Anything else, including null,
        // becomes "sonra".
        var asama = string.Equals(copyPhase?.Trim(), "once", StringComparison.OrdinalIgnoreCase) ? "once" : "sonra";
        var hedef = (targetPath ?? "").Trim();
        // A blank target is accepted only for the "once" phase. For example, an empty targetPath
        // with copyPhase null gives 400.
        if (hedef.Length == 0 && asama != "once")
            return BadRequest(new { error = "Hedef klasör boş olamaz. (Boş hedef yalnızca \"kurulumdan önce\" için geçerlidir.)" });
        // Hedef ortam değişkenleri %EXE_DIR% ve %EXE_NAME% içerebilir; değerleri
        // çalışma anında çözülür (ajan). Bunlar uzunluk/geçiş/mutlak-yol denetimini
        // bozmasın diye değişken içeren yol şablonu kurallardan muaf tutulur.
        if (hedef.Contains("..") || hedef.Length > 300) return BadRequest(new { error = "Hedef klasör geçersiz." });
        // Hedef dosya adını içerebilir; bu yüzden son yol ASCII denetiminden geçirilir.
        if (hedef.Length > 0 && !hedef.Contains('%'))
        {
            // The rule check runs only for a non-empty target with no '%'. The uploaded file's
            // bare name is appended to the target, so "C:\Tools" with "cfg.ini" checks
            // "C:\Tools\cfg.ini". A non-null Engel result is returned as the error text.
            var sonYol = System.IO.Path.Combine(hedef, System.IO.Path.GetFileName(file.FileName));
            var engel = DosyaYoluKurallari.Engel(sonYol);
            if (engel != null) return BadRequest(new { error = engel });
        }

        // The "ek_" prefix plus a GUID keeps each stored copy distinct even when two uploads share
        // a name. StoredName holds this disk name, and FileName holds the client's bare name.
        var saklananAd = $"ek_{Guid.NewGuid():N}_{Path.GetFileName(file.FileName)}";
        var yol = Path.Combine(RepoPath, saklananAd);
        await using (var akis = System.IO.File.Create(yol)) await file.CopyToAsync(akis);

        var kayit = new SoftwarePackageFileEntity
        {
            PackageId = id, FileName = Path.GetFileName(file.FileName), StoredName = saklananAd,
            FileSize = file.Length, TargetPath = hedef, CopyPhase = asama, Overwrite = overwrite,
            CreatedBy = User.Identity?.Name ?? ""
        };
        // The file is on disk before this save, so the row always points at an existing stored
        // file.
        _db.SoftwarePackageFiles.Add(kayit);
        await _db.SaveChangesAsync();
        return Ok(new { kayit.Id, kayit.FileName, kayit.FileSize, kayit.TargetPath, kayit.CopyPhase, kayit.Overwrite });
    }

    [HttpDelete("ek-dosya/{dosyaId:int}")]
    [MerkezKontrol.Server.Security.RequirePermission("software.manage")]
    public async Task<IActionResult> EkDosyaSil(int dosyaId)
    {
        // The row is removed before the file. A failed file delete is only logged and the response
        // is still 200.
        var kayit = await _db.SoftwarePackageFiles.FindAsync(dosyaId);
        if (kayit is null) return NotFound();
        _db.SoftwarePackageFiles.Remove(kayit);
        await _db.SaveChangesAsync();
        try
        {
            var yol = Path.Combine(RepoPath, Path.GetFileName(kayit.StoredName));
            if (System.IO.File.Exists(yol)) System.IO.File.Delete(yol);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[PAKET] Yardimci dosya silinemedi"); }
        return Ok();
    }

    /// <summary>Ajan tarafı: yardımcı dosyayı indir (sha/boyut doğrulaması ajanda).</summary>
    [AllowAnonymous]
    [MerkezKontrol.Server.Security.RequireAgentSecret]
    [HttpGet("ek-dosya/{dosyaId:int}/indir")]
    public async Task<IActionResult> EkDosyaIndir(int dosyaId)
    {
        // The parent package must still be active, so auxiliary files of soft-deleted packages
        // cannot be downloaded.
        var kayit = await _db.SoftwarePackageFiles.AsNoTracking().FirstOrDefaultAsync(f => f.Id == dosyaId);
        if (kayit is null) return NotFound();
        var paket = await _db.SoftwarePackages.AsNoTracking().FirstOrDefaultAsync(p => p.Id == kayit.PackageId);
        if (paket is null || !paket.IsActive) return NotFound("Paket yayindan kaldirilmis.");
        var yol = Path.Combine(RepoPath, Path.GetFileName(kayit.StoredName));
        if (!System.IO.File.Exists(yol)) return NotFound("Dosya sunucuda bulunamadı.");
        // The response owns the opened stream and ASP.NET Core disposes it after sending. The
        // download name is the client's original bare FileName, not StoredName.
        return File(System.IO.File.OpenRead(yol), "application/octet-stream", kayit.FileName);
    }

    // --- Dosya İndirme (Ajan için) ---

    [AllowAnonymous]
    [MerkezKontrol.Server.Security.RequireAgentSecret]
    [HttpGet("download/{id}")]
    public async Task<IActionResult> Download(int id)
    {
        // Network packages also have a FileName, so they pass this check and succeed only if a
        // file of that name exists in RepoPath.
        var package = await _db.SoftwarePackages.FindAsync(id);
        if (package is null || string.IsNullOrEmpty(package.FileName)) return NotFound();
        if (!package.IsActive) return NotFound("Paket yayindan kaldirilmis.");
        // Unlike the auxiliary file endpoints, the stored FileName is joined to RepoPath without
        // Path.GetFileName.
        var fullPath = Path.Combine(RepoPath, package.FileName);
        if (!System.IO.File.Exists(fullPath)) return NotFound("Dosya sunucuda bulunamadı.");
        // Dosya adı: {guid}_{orijinal} formatındaysa orijinal adı çıkar
        var underscoreIdx = package.FileName.IndexOf('_') + 1;
        var safeBaseName = Path.GetFileName(package.FileName);
        // GUID önekini kaldır
        var originalName = safeBaseName.Substring(underscoreIdx, safeBaseName.Length - underscoreIdx);
        // If stripping leaves nothing, for example a name ending in "_", the full stored name is
        // used instead.
        if (string.IsNullOrWhiteSpace(originalName)) originalName = package.FileName;
        var stream = System.IO.File.OpenRead(fullPath);
        return File(stream, "application/octet-stream", originalName);
    }

    // --- Dağıtım Görevi ---

    [HttpPost("{id}/deploy/{agentId}")]
    [MerkezKontrol.Server.Security.RequirePermission("software.deploy", "software.manage")]
    public async Task<IActionResult> CreateDeployment(int id, string agentId)
    {
        // Creates one pending deployment with no TaskId and no queued message. An unknown agent id
        // is still accepted, and the id itself is used as the machine name.
        var package = await _db.SoftwarePackages.FindAsync(id);
        if (package is null) return NotFound("Paket bulunamadı.");
        if (!package.IsActive) return BadRequest(new { error = "Paket yayından kaldırılmış." });
        var agent = await _db.Agents.FindAsync(agentId);

        var deployment = new SoftwareDeploymentEntity
        {
            PackageId = id, AgentId = agentId, MachineName = agent?.MachineName ?? agentId,
            Status = "Pending", Progress = 0, CreatedAt = DateTimeOffset.UtcNow, DeployedBy = User.Identity?.Name ?? ""
        };
        _db.SoftwareDeployments.Add(deployment);
        await _db.SaveChangesAsync();
        return Ok(deployment);
    }

    // --- Toplu Görev (Deployment Task) ---

    [HttpGet("deployments")]
    public async Task<IActionResult> GetDeployments(
        [FromServices] KapsamServisi kapsam,
        [FromQuery] int count = 1000,
        [FromQuery] string? agentId = null,
        [FromQuery] int? packageId = null,
        [FromQuery] string? status = null,
        [FromQuery] int? days = null)
    {
        // count is clamped: 0 or negative becomes 1000, and 9000 becomes 5000.
        if (count <= 0) count = 1000;
        if (count > 5000) count = 5000;

        // Tüm filtreler SUNUCUDA uygulanır - 1000 kayıtlık sayfa dolsa bile farklı
        // ajanlarda görülmüş güncellemeler kaybolmaz. Kapsam (tesis yetkisi) de burada.
        var sorgu = _db.SoftwareDeployments.AsQueryable();
        if (!string.IsNullOrWhiteSpace(agentId)) sorgu = sorgu.Where(d => d.AgentId == agentId);
        if (packageId.HasValue) sorgu = sorgu.Where(d => d.PackageId == packageId);
        if (!string.IsNullOrWhiteSpace(status)) sorgu = sorgu.Where(d => d.Status == status);
        // days must be positive to apply; for example, days=7 keeps rows created within the last
        // seven days in UTC.
        if (days.HasValue && days.Value > 0)
        {
            var sinir = DateTimeOffset.UtcNow.AddDays(-days.Value);
            sorgu = sorgu.Where(d => d.CreatedAt >= sinir);
        }
        // A null result means no facility restriction. Otherwise a deployment is kept only if its
        // agent has a FacilityId in the allowed set.
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        if (tesisler != null)
            sorgu = sorgu.Where(d => _db.Agents.Any(a => a.AgentId == d.AgentId && a.FacilityId != null && tesisler!.Contains(a.FacilityId.Value)));
        // The total is counted before Take and sent as X-Total-Count, so it can exceed the number
        // of rows returned.
        var toplam = await sorgu.CountAsync();
        var list = await sorgu.OrderByDescending(d => d.CreatedAt).Take(count).ToListAsync();
        // Kapsam: izinli tesis dışı ajanların kayıtları atlanır
        list = await kapsam.SuzAsync(User.Identity?.Name, list, d => d.AgentId, HttpContext.RequestAborted);
        Response.Headers["X-Total-Count"] = toplam.ToString();
        return Ok(list);
    }

    [HttpPost("tasks")]
    [MerkezKontrol.Server.Security.RequirePermission("software.deploy", "software.manage")]
    public async Task<IActionResult> CreateTask([FromBody] CreateTaskDto dto)
    {
        var package = await _db.SoftwarePackages.FindAsync(dto.PackageId);
        if (package is null) return NotFound("Paket bulunamadı.");

        // TotalTargets is the raw AgentIds count, duplicates included. The task is saved first so
        // that task.Id exists for each deployment's TaskId.
        var task = new DeploymentTaskEntity
        {
            Name = string.IsNullOrWhiteSpace(dto.Name) ? $"{package.Name} Dağıtımı" : dto.Name,
            PackageId = dto.PackageId, DeployMode = dto.DeployMode ?? "Immediate",
            Status = "Active", TotalTargets = dto.AgentIds.Count, CreatedAt = DateTimeOffset.UtcNow
        };
        _db.DeploymentTasks.Add(task);
        await _db.SaveChangesAsync();

        var serverUrl = (dto.ServerUrl ?? _config["Deployment:ServerUrl"] ?? "https://panel.example:5443").TrimEnd('/');
        var source = !string.IsNullOrEmpty(package.NetworkPath)
            ? package.NetworkPath
            : $"{serverUrl}/api/SoftwarePackage/download/{package.Id}";

        // Algılama bilgisi ajan komutuna eklenir - ajan, kopyalamadan sonra kurulumun
        // gerçekten yapıldığını doğrulayabilsin (sessiz ama hiçbir bileşen kurmayan
        // MSI'leri "Basarili" saymamak için).
        string algilamaJson = "";
        // Detection JSON is attached only when DetectionValue is non-empty. For example, a
        // ProductCode package yields {"Type":"ProductCode","Value":"…","Version":"1.2"}, and an
        // empty value sends "".
        if (!string.IsNullOrEmpty(package.DetectionValue))
        {
            algilamaJson = System.Text.Json.JsonSerializer.Serialize(
                new Dictionary<string, string> {
                    ["Type"] = package.DetectionType ?? "Name",
                    ["Value"] = package.DetectionValue ?? "",
                    ["Version"] = package.DetectionVersion ?? ""
                });
        }

        // Each target is looked up individually. An unknown agent id still gets a deployment, with
        // the id used as the machine name.
        foreach (var agentId in dto.AgentIds)
        {
            var agent = await _db.Agents.FindAsync(agentId);
            // SHA doğrulaması ajan tarafında yapılır: dosya kurulumdan hemen
            // önce indirilip doğrulanır; SHA görev mesajına eklenmez.
            var mesaj = KuyrukYuku.Yaz(new KuyrukYuku
            {
                DownloadUrl   = source,
                FileName      = package.FileName,
                SilentArgs    = package.SilentInstallArgs ?? "",
                InstallerType = package.InstallerType ?? "EXE",
                DetectionJson = algilamaJson
            });
            // The serialized KuyrukYuku text is stored in ResultMessage with status Pending; this
            // is how the download and install details reach the agent. Every target gets the same
            // text.
            var deployment = new SoftwareDeploymentEntity
            {
                PackageId = package.Id, AgentId = agentId, MachineName = agent?.MachineName ?? agentId,
                Status = "Pending", TaskId = task.Id, ResultMessage = mesaj,
                CreatedAt = DateTimeOffset.UtcNow, DeployedBy = User.Identity?.Name ?? ""
            };
            _db.SoftwareDeployments.Add(deployment);
        }
        // All deployments are written in one save after the loop.
        await _db.SaveChangesAsync();
        return Ok(task);
    }

    [HttpGet("tasks")]
    public async Task<IActionResult> GetTasks([FromServices] KapsamServisi kapsam)
    {
        // Görev listesi: kullanıcının tesis kapsamındaki ajanlara hedef verilmiş
        // en az bir kaydı bulunan görevler gösterilir. Tam kapsam kullanıcısı için
        // filtre yok; böylece diğer tesislerin görevleri hedef-ajan üzerinden gizlenir.
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        // Tasks are filtered through their deployments: a task stays if at least one of its
        // targets is in an allowed facility. Only the newest 100 are returned.
        var gorevler = _db.DeploymentTasks.AsQueryable();
        if (tesisler != null)
            gorevler = gorevler.Where(t => _db.SoftwareDeployments.Any(d => d.TaskId == t.Id
                && _db.Agents.Any(a => a.AgentId == d.AgentId && a.FacilityId != null && tesisler!.Contains(a.FacilityId.Value))));
        var tum = await gorevler.OrderByDescending(t => t.CreatedAt).Take(100).ToListAsync();
        // Counters are recomputed on read, and only for tasks still marked Active, so this GET
        // also writes to the database.
        foreach (var t in tum.Where(t => t.Status == "Active"))
        {
            var deployments = await _db.SoftwareDeployments.Where(d => d.TaskId == t.Id).ToListAsync();
            t.CompletedCount = deployments.Count(d => d.Status == "Completed");
            t.FailedCount = deployments.Count(d => d.Status == "Failed");
            // For example, with 3 targets, 2 completed and 1 failed, the task becomes Completed.
            // Cancelled or pending deployments do not count, and a task with 0 targets never
            // completes here.
            if (t.CompletedCount + t.FailedCount >= t.TotalTargets && t.TotalTargets > 0)
            {
                t.Status = "Completed"; t.CompletedAt = DateTimeOffset.UtcNow;
            }
        }
        await _db.SaveChangesAsync();
        return Ok(tum);
    }

    [HttpGet("tasks/{taskId}")]
    public async Task<IActionResult> GetTask(int taskId)
    {
        // Plain lookup by id, without the facility filter the list endpoints apply.
        var task = await _db.DeploymentTasks.FindAsync(taskId);
        return task is null ? NotFound() : Ok(task);
    }

    [HttpGet("tasks/{taskId}/deployments")]
    public async Task<IActionResult> GetTaskDeployments(int taskId, [FromServices] KapsamServisi kapsam)
    {
        // Only deployments whose agent is in an allowed facility are returned, sorted by machine
        // name. A null facility set returns all deployments of the task.
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        var sorgu = _db.SoftwareDeployments.Where(d => d.TaskId == taskId);
        if (tesisler != null)
        {
            sorgu = sorgu.Where(d => _db.Agents.Any(a => a.AgentId == d.AgentId && a.FacilityId != null && tesisler!.Contains(a.FacilityId.Value)));
        }
        var liste = await sorgu.OrderBy(d => d.MachineName).ToListAsync(HttpContext.RequestAborted);
        return Ok(liste);
    }

    [HttpPost("tasks/{taskId}/cancel")]
    [MerkezKontrol.Server.Security.RequirePermission("software.deploy", "software.manage")]
    public async Task<IActionResult> CancelTask(int taskId, [FromServices] KapsamServisi kapsam)
    {
        // A missing task returns 404 before the scope check.
        var task = await _db.DeploymentTasks.FindAsync(taskId);
        if (task is null) return NotFound();

        // Sınırlı kapsamlı kullanıcı yalnızca kapsamındaki en az bir ajanı
        // hedefleyen görevi iptal edebilir.
        var tesisler = await kapsam.IzinliTesislerAsync(User.Identity?.Name, HttpContext.RequestAborted);
        if (tesisler != null)
        {
            // For a restricted user, the task must target at least one in-scope agent, otherwise
            // 403. Once allowed, every pending deployment of the task is cancelled, including
            // out-of-scope ones.
            var kapsamda = await _db.SoftwareDeployments
                .AnyAsync(d => d.TaskId == taskId && _db.Agents.Any(a => a.AgentId == d.AgentId && a.FacilityId != null && tesisler!.Contains(a.FacilityId.Value)), HttpContext.RequestAborted);
            if (!kapsamda)
                return StatusCode(StatusCodes.Status403Forbidden, new { error = "Bu görev erişim kapsamınızda değil." });
        }

        task.Status = "Cancelled";
        // Only Pending deployments are cancelled. Deployments already past Pending keep their
        // status, and the task is marked Cancelled even if none were pending.
        var pending = await _db.SoftwareDeployments.Where(d => d.TaskId == taskId && d.Status == "Pending").ToListAsync();
        foreach (var d in pending) { d.Status = "Cancelled"; d.ResultMessage = "Görev iptal edildi"; d.CompletedAt = DateTimeOffset.UtcNow; }
        await _db.SaveChangesAsync();
        return Ok();
    }

    // --- Deployment Status (eski - geriye uyumluluk) ---

    [HttpPut("deployments/{id}/status")]
    [MerkezKontrol.Server.Security.RequirePermission("software.manage")]
    public async Task<IActionResult> UpdateDeploymentStatus(int id, [FromBody] DeploymentStatusDto dto)
    {
        // Status, progress and message are overwritten as sent, with a null message stored as "".
        // CompletedAt is set only for "Completed" or "Failed".
        var deployment = await _db.SoftwareDeployments.FindAsync(id);
        if (deployment is null) return NotFound();
        deployment.Status = dto.Status; deployment.Progress = dto.Progress; deployment.ResultMessage = dto.Message ?? "";
        if (dto.Status is "Completed" or "Failed") deployment.CompletedAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync();
        return Ok(deployment);
    }

    // --- Silent Install Scan ---
    [HttpPost("scan-silent-args")]
    [MerkezKontrol.Server.Security.RequirePermission("software.manage")]
    public IActionResult ScanSilentArgs([FromBody] ScanRequestDto dto)
    {
        // Scans a path given by the client. The result comes back with 200 even when nothing
        // matched or an error was recorded.
        if (string.IsNullOrWhiteSpace(dto.FilePath))
            return BadRequest("Dosya yolu boş");

        var result = AnalyzeInstallerFile(dto.FilePath);
        return Ok(result);
    }

    [HttpPost("scan-silent-args/bulk")]
    [MerkezKontrol.Server.Security.RequirePermission("software.manage")]
    public async Task<IActionResult> ScanSilentArgsBulk()
    {
        // Only active packages with a network path are scanned; uploaded packages are not
        // included. The current args are returned next to each result so the caller can compare
        // before calling the apply endpoint.
        var packages = await _db.SoftwarePackages.Where(p => p.IsActive && !string.IsNullOrEmpty(p.NetworkPath)).ToListAsync();
        var results = new List<object>();
        foreach (var pkg in packages)
        {
            var r = AnalyzeInstallerFile(pkg.NetworkPath!);
            results.Add(new { packageId = pkg.Id, packageName = pkg.Name, currentArgs = pkg.SilentInstallArgs, scan = r });
        }
        return Ok(results);
    }

    [HttpPost("scan-silent-args/apply")]
    [MerkezKontrol.Server.Security.RequirePermission("software.manage")]
    public async Task<IActionResult> ApplyScanResult([FromBody] ApplyScanDto dto)
    {
        var pkg = await _db.SoftwarePackages.FindAsync(dto.PackageId);
        if (pkg is null) return NotFound();
        // The scan value replaces SilentInstallArgs as sent, without the blank-value fallback used
        // by Upload and Update.
        pkg.SilentInstallArgs = dto.SilentArgs;
        await _db.SaveChangesAsync();
        _logger.LogInformation("[SCAN] Paket {Id} ({Name}) silent args güncellendi: {Args}", pkg.Id, pkg.Name, dto.SilentArgs);
        return Ok();
    }

    /// <summary>
    /// Detection runs in order: extension, then PE version strings, then byte signatures, and the
    /// first match returns. Inner failures are swallowed, so an unreadable file usually comes back
    /// with an empty Engine and no Error.
    /// </summary>
    private static InstallerScanResult AnalyzeInstallerFile(string filePath)
    {
        var result = new InstallerScanResult { FilePath = filePath, FileName = Path.GetFileName(filePath) };

        try
        {
            var ext = Path.GetExtension(filePath).ToLowerInvariant();

            if (ext == ".msi")
            {
                result.Engine = "Windows Installer (MSI)";
                // An MSI is identified by extension alone and gets fixed msiexec-style switches
                // without the file being opened.
                result.SilentArgs = "/quiet /norestart ALLUSERS=1";
                result.Method = "Dosya uzantısı";
                return result;
            }

            // 1. PE VersionInfo (FileDescription, CompanyName)
            try
            {
                var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);
                // The four version fields are joined with spaces and lower-cased, so each
                // TryMatchEngine substring test is case-insensitive. VersionInfo keeps the
                // original casing, trimmed.
                var desc = $"{versionInfo.FileDescription} {versionInfo.CompanyName} {versionInfo.ProductName} {versionInfo.LegalCopyright}";
                var lower = desc.ToLowerInvariant();
                result.VersionInfo = desc.Trim();

                if (TryMatchEngine(lower, out var engineName, out var args))
                {
                    result.Engine = engineName;
                    result.SilentArgs = args;
                    result.Method = "PE VersionInfo";
                    return result;
                }
            }
            catch { }

            // 2. İkili imza taraması (tüm dosyadan değil, ilk ~2MB'dan)
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Up to the first 2 MiB (2,097,152 bytes) is read, plus up to the last 512 KiB
                // when the file is larger. A 10 MB file gives 2 MiB of head and 512 KiB of tail. A
                // 2.2 MB file gives its remaining ~0.1 MB as tail, so head and tail never overlap.
                var headerSize = (int)Math.Min(fs.Length, 2_097_152);
                var headerBuf = new byte[headerSize];
                fs.Read(headerBuf, 0, headerSize);
                // ASCII decoding turns every non-ASCII byte into '?', while the plain-ASCII marker
                // strings searched for stay intact.
                var headerAscii = System.Text.Encoding.ASCII.GetString(headerBuf);

                string tailAscii = "";
                if (fs.Length > headerSize)
                {
                    var tailToRead = (int)Math.Min(fs.Length - headerSize, 524_288);
                    fs.Seek(-tailToRead, SeekOrigin.End);
                    var tailBuf = new byte[tailToRead];
                    fs.Read(tailBuf, 0, tailToRead);
                    tailAscii = System.Text.Encoding.ASCII.GetString(tailBuf);
                }

                // FileSize is set only on this path, so results from the extension or version-info
                // paths leave it at its default.
                result.FileSize = fs.Length;

                var combined = headerAscii + tailAscii;

                if (TryMatchBinarySignature(combined, out var engine2, out var args2))
                {
                    result.Engine = engine2;
                    result.SilentArgs = args2;
                    result.Method = "Binary imza taraması";
                    return result;
                }
            }
            catch { }

        }
        catch (Exception ex)
        {
            // Reached only for failures outside the two inner try blocks. The exception is
            // converted by HataCevirici.Turkce into the Error text.
            result.Error = MerkezKontrol.Shared.HataCevirici.Turkce(ex);
        }

        return result;
    }

    /// <summary>
    /// Checks run in the written order and the first hit wins. The input is already lower-cased, so
    /// plain Contains is enough here.
    /// </summary>
    private static bool TryMatchEngine(string lower, out string engine, out string args)
    {
        if (lower.Contains("inno setup")) { engine = "Inno Setup"; args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-"; return true; }
        if (lower.Contains("nullsoft") || lower.Contains("nsis")) { engine = "NSIS (Nullsoft)"; args = "/S"; return true; }
        if (lower.Contains("installshield") || lower.Contains("flexera")) { engine = "InstallShield"; args = "/s /v\"/qn /norestart\""; return true; }
        if (lower.Contains("wix") || lower.Contains("wixtoolset")) { engine = "WiX Burn Bundle"; args = "/quiet /norestart"; return true; }
        if (lower.Contains("advanced installer") || lower.Contains("caphyon")) { engine = "Advanced Installer"; args = "/i /qn /norestart"; return true; }
        if (lower.Contains("install4j")) { engine = "install4j"; args = "-q"; return true; }
        if (lower.Contains("squirrel") || lower.Contains("electron")) { engine = "Squirrel (Electron)"; args = "--silent"; return true; }
        if (lower.Contains("setup factory")) { engine = "Setup Factory"; args = "/S"; return true; }
        if (lower.Contains("installaware")) { engine = "InstallAware"; args = "/s"; return true; }
        engine = ""; args = ""; return false;
    }

    /// <summary>
    /// The order is deliberate: the specific NSIS markers are checked early, but the generic
    /// "Nullsoft"/"NSIS" words come last. An InstallShield or WiX marker therefore wins over a mere
    /// mention of NSIS elsewhere in the scanned bytes.
    /// </summary>
    private static bool TryMatchBinarySignature(string combined, out string engine, out string args)
    {
        if (combined.Contains("Inno Setup", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("iscc.exe", StringComparison.OrdinalIgnoreCase))
        { engine = "Inno Setup"; args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-"; return true; }

        if (combined.Contains("NullsoftInst", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("NSISError", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("nsis_unsigned", StringComparison.OrdinalIgnoreCase))
        { engine = "NSIS (Nullsoft)"; args = "/S"; return true; }

        if (combined.Contains("WiXBurn", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("wixburn", StringComparison.OrdinalIgnoreCase))
        { engine = "WiX Burn Bundle"; args = "/quiet /norestart"; return true; }

        if (combined.Contains("InstallShield", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("iKernel", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("ISSetupFile", StringComparison.OrdinalIgnoreCase))
        { engine = "InstallShield"; args = "/s /v\"/qn /norestart\""; return true; }

        if (combined.Contains("Wise Installation", StringComparison.OrdinalIgnoreCase))
        { engine = "Wise Installation"; args = "/S"; return true; }

        if (combined.Contains("Advanced Installer", StringComparison.OrdinalIgnoreCase))
        { engine = "Advanced Installer"; args = "/i /qn /norestart"; return true; }

        if (combined.Contains("Setup Factory", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("SUF_LAUNCH", StringComparison.OrdinalIgnoreCase))
        { engine = "Setup Factory"; args = "/S"; return true; }

        if (combined.Contains("install4j", StringComparison.OrdinalIgnoreCase))
        { engine = "install4j"; args = "-q"; return true; }

        // Matches either the SFXCAB marker or the wextract name and maps both to the same
        // switches.
        if (combined.Contains("SFXCAB", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("wextract", StringComparison.OrdinalIgnoreCase))
        { engine = "Microsoft SFXCAB"; args = "/q /norestart"; return true; }

        if (combined.Contains("7-Zip SFX", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("7zS.sfx", StringComparison.OrdinalIgnoreCase))
        { engine = "7-Zip SFX"; args = "/S"; return true; }

        if (combined.Contains("Nullsoft", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("NSIS", StringComparison.OrdinalIgnoreCase))
        { engine = "NSIS (Nullsoft)"; args = "/S"; return true; }

        // No signature matched. The empty engine and args tell AnalyzeInstallerFile to return a
        // result without suggested switches.
        engine = ""; args = ""; return false;
    }
}
