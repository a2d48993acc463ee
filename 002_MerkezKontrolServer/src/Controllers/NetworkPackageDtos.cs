/*
 * Plain data shapes for deployment status, share paths, task creation and network package records,
 * holding values only, with no logic of their own; non-nullable text properties start as empty
 * strings rather than null.
 */
namespace MerkezKontrol.Server.Controllers;

public sealed class DeploymentStatusDto
{
    public int Progress { get; set; }
    public string? Message { get; set; }
    public string Status { get; set; } = "";
}

public sealed class SharePathsDto { public string Paths { get; set; } = ""; }

public sealed class CreateTaskDto
{
    public int PackageId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to Immediate when the request leaves the mode out.
    /// </summary>
    public string DeployMode { get; set; } = "Immediate";
    /// <summary>
    /// Starts as an empty list, so an omitted agent list reads as zero targets instead of null.
    /// </summary>
    public List<string> AgentIds { get; set; } = new();
    public string? ServerUrl { get; set; }
    public string? CredentialUser { get; set; }
    public string? CredentialPassword { get; set; }
}

public sealed class NetworkPackageDto
{
    public string Name { get; set; } = "";
    public string? Version { get; set; }
    public string NetworkPath { get; set; } = "";
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? SilentInstallArgs { get; set; }
    public string? InstallerType { get; set; }
    public bool RequiresRestart { get; set; }
    /// <summary>
    /// A package counts as self-service unless the caller sends false.
    /// </summary>
    public bool IsSelfService { get; set; } = true;
    public string? UploadedBy { get; set; }
    // Algılama kuralı.
    public string? DetectionType { get; set; }
    public string? DetectionValue { get; set; }
    public string? DetectionVersion { get; set; }
}
