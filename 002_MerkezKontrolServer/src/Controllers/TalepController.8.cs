using Microsoft.AspNetCore.Mvc;

namespace MerkezKontrol.Server.Controllers;

public sealed partial class TalepController : ControllerBase
{
}
