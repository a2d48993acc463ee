/*
 * Sets the facility name on each agent heartbeat in the given list, in place. It reads every
 * facility's id and name and every agent-to-facility link from a fresh database context, then
 * joins them per agent by AgentId. Any failure is logged as a warning, which can leave the list
 * partly updated.
 */
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text.Json;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Data.Entities;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MerkezKontrol.Server.Hubs;

public sealed partial class MeshBridgeHub : Hub
{
    private async Task AttachFacilityNamesAsync(List<AgentHeartbeat> agents)
    {
        if (agents.Count == 0)
        {
            return;
        }

        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var facilityNames = await db.Facilities.AsNoTracking()
                .ToDictionaryAsync(f => f.Id, f => f.Name);

            // With no facilities, no name can match, so the agent query is skipped.
            if (facilityNames.Count == 0)
            {
                return;
            }

            // Filtering out null FacilityId makes the later .Value safe, and a duplicate AgentId
            // throws into the catch.
            var agentFacilities = await db.Agents.AsNoTracking()
                .Where(a => a.FacilityId != null)
                .Select(a => new { a.AgentId, a.FacilityId })
                .ToDictionaryAsync(a => a.AgentId, a => a.FacilityId!.Value);

            foreach (var agent in agents)
            {
                // Both lookups must succeed. For example, an agent linked to facility 7 with no
                // facility 7 row keeps its current TesisAdi.
                if (agentFacilities.TryGetValue(agent.AgentId, out var facilityId) &&
                    facilityNames.TryGetValue(facilityId, out var facilityName))
                {
                    agent.TesisAdi = facilityName;
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "[TESIS] Ajan listesine tesis adi yazilamadi");
        }
    }
}
