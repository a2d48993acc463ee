using MerkezKontrol.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MerkezKontrol.Web.Components.Pages;
#nullable enable

/// <summary>
/// Route entry point: renders a placeholder and hands the agent to the session service, which opens
/// the detail tab.
/// </summary>
[Route("/agent/{AgentId}")]
[AgentDetailAc.InteractiveServerRenderModeAttribute]
public class AgentDetailAc : ComponentBase {
    [Inject]
    private AuthStateService Auth { get; set; } = default!;

    [Inject]
    private RemoteSessionService Oturumlar { get; set; } = default!;

    [Parameter]
    public string AgentId { get; set; } = "";

    private string _acilan = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        if (!Auth.HasPermission("agents.view")) {
            builder.AddMarkupContent(0, "<div style=\"padding:40px; text-align:center; color:var(--text-secondary);\">Bu sayfayı görüntüleme yetkiniz yok.</div>");
            return;
        }
        // A spinner is shown while the session service opens the detail tab.
        builder.AddMarkupContent(1, "<div style=\"display:flex; align-items:center; justify-content:center; height:60vh;\"><div class=\"spinner\" style=\"width:32px; height:32px; border:3px solid rgba(255,255,255,.2);\n                                border-top-color:var(--accent); border-radius:50%;\n                                animation:spin 1s linear infinite;\"></div></div>");
    }

    protected override void OnParametersSet() {
        if (!Auth.HasPermission("agents.view")) return;
        // Re-renders with the same id do nothing, so a tab is opened once per id change; blank ids
        // are ignored.
        if (_acilan == AgentId || string.IsNullOrWhiteSpace(AgentId)) return;
        _acilan = AgentId;
        Oturumlar.DetayAc(AgentId, AgentId);
    }

    /// <summary>
    /// Private attribute that makes this route run as interactive server.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
