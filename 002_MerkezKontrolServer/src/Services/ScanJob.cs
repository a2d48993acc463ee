namespace MerkezKontrol.Server.Services;

/// <summary>Arka planda süren tarama işi (BackgroundScanService); durum "running" | "completed" | "failed".</summary>
public sealed class ScanJob
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string Description { get; set; } = "";
    public string Status { get; set; } = "running";
    public string Message { get; set; } = "";
    public int GroupId { get; set; }
    public int TotalCount { get; set; }
    public int ScannedCount { get; set; }
    public string CurrentTarget { get; set; } = "";
    public string? Baslatan { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}

/// <summary>Uzaktan ajan kurulumu hedefi.</summary>
public sealed class DeployTarget
{
    public string Hostname { get; set; } = "";
    public string Domain { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>Sıraya alınan toplu ajan kurulumu.</summary>
public sealed class DeployBatchJob
{
    public List<DeployTarget> Targets { get; set; } = new();
    public string ServerUrl { get; set; } = "";
}
