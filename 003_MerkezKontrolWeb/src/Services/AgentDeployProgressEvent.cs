/*
 * Carries one progress snapshot of an agent deployment job: job id, host, state text, message, and
 * completed, total, success and fail counters.
 */
using MerkezKontrol.Shared;

namespace MerkezKontrol.Web.Services;

public sealed class AgentDeployProgressEvent
{
    public string JobId { get; set; } = "";
    public string Hostname { get; set; }
    public string State { get; set; } = "";
    public string Message { get; set; } = "";
    public int CompletedCount { get; set; }
    public int TotalCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailCount { get; set; }
}
