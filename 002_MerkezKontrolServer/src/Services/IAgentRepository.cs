/*
 * Persistence contract for agents: heartbeats upsert agent records, duplicates for a heartbeat can
 * be cleaned up and agents can be marked offline. It also stores deployment logs, the start and
 * end of remote sessions, and hardware inventory JSON for each agent.
 */
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Server.Services;

public interface IAgentRepository
{
    Task UpsertAgentAsync(AgentHeartbeat heartbeat);
    Task<List<string>> CleanupDuplicateAgentsAsync(AgentHeartbeat heartbeat);
    Task SetAgentOfflineAsync(string agentId);
    Task<List<AgentEntity>> GetAllAgentsAsync();
    Task<AgentEntity?> GetAgentAsync(string agentId);
    Task LogDeploymentAsync(DeploymentLogEntity log);
    /// <summary>
    /// count caps how many log entries come back, 100 by default.
    /// </summary>
    Task<List<DeploymentLogEntity>> GetDeploymentLogsAsync(int count = 100);
    Task<RemoteSessionEntity> StartSessionAsync(string agentId, string machineName, string adminUser);
    Task EndSessionAsync(int sessionId);

    /// <summary>Agent'tan gelen donanim envanteri JSON'u upsert edilir.</summary>
    Task UpsertHardwareInventoryAsync(string agentId, string inventoryJson);

    /// <summary>Agent'in son donanim envanteri — yoksa null.</summary>
    Task<HardwareInventoryEntity?> GetHardwareInventoryAsync(string agentId);
}
