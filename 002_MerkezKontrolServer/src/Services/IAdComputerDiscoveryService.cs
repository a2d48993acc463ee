/*
 * Lists or searches a domain's computers with supplied credentials, then persists a discovered
 * list for that domain.
 */
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Server.Services;

public interface IAdComputerDiscoveryService
{
    Task<List<AdComputer>> DiscoverComputersAsync(string domain, string username, string password);
    Task<List<AdComputer>> SearchComputersAsync(string domain, string username, string password, string searchTerm);
    Task PersistDiscoveredComputersAsync(string domain, List<AdComputer> computers);
}
