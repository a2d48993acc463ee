using Microsoft.AspNetCore.Mvc;

namespace MerkezKontrol.Server.Controllers;

public sealed partial class AgentsController : ControllerBase
{
    /// <summary>Çalışma süresi görünümü: bağlantı geçişleri ve ajanın bildirdiği güç olayları (status-history ile aynı kayıtlar).</summary>
    [HttpGet("{agentId}/uptime")]
    public Task<IActionResult> GetUptime([FromRoute] string agentId, [FromQuery] int days = 7) => GetStatusHistory(agentId, days);
}
