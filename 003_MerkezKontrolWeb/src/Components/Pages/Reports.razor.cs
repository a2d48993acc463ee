/*
 * Holds the state for a Blazor page routed at /reports: loading flags, two pairs of optional
 * dates, a drill group, query results, popup visibility and a GarantiOzeti summary.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Web.Components.Pages;

[Route("/reports")]
public partial class Reports : ComponentBase
{
    private bool _sessionsLoaded, _loading;
    private DateTime? _sessionStart, _sessionEnd;
    private DrillGroup? _drillGroup;
    private List<InventoryData>? _queryResults;
    private bool _showKunyePopup;
    private GarantiOzeti? _garantiOzet;
    private bool _garantiYuklendi;
    private DateTime? _elleBaslangic;
    private DateTime? _elleBitis;
}
