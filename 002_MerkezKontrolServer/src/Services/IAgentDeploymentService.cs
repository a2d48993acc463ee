/*
 * Deployment contract; progress strings go to an optional callback, and baslatan is optional too.
 */
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Server.Services;

public interface IAgentDeploymentService
{
    Task<DeploymentResult> DeployAsync(DeploymentRequest request, Action<string>? onProgress = null, string? baslatan = null);
}
