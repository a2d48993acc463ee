/*
 * Data shapes for scanning an installer file and applying the silent arguments found to a package.
 */
namespace MerkezKontrol.Server.Controllers;

/// <summary>Paket tarama.</summary>
public sealed class ScanRequestDto { public string FilePath { get; set; } = ""; }

public sealed class ApplyScanDto
{
    public int PackageId { get; set; }
    public string SilentArgs { get; set; } = "";
}

public sealed class InstallerScanResult
{
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    /// <summary>
    /// These defaults describe an unrecognised installer, with unknown engine, /S as silent
    /// arguments and the default method, until a scan fills in other values.
    /// </summary>
    public string Engine { get; set; } = "Bilinmiyor";
    public string SilentArgs { get; set; } = "/S";
    public string Method { get; set; } = "Varsayılan";
    public string? VersionInfo { get; set; }
    public long FileSize { get; set; }
    public string? Error { get; set; }
}
