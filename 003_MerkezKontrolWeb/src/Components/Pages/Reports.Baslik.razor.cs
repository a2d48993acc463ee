/*
 * Supplies part of the Reports page as hand-built render fragments for the title and intro
 * paragraph, plus a nested attribute whose mode is interactive server rendering.
 */
using System.Net.Http.Json;
using MerkezKontrol.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MerkezKontrol.Web.Components.Pages
{
    [InteractiveServerRenderMode]
    public partial class Reports : ComponentBase
    {
        /// <summary>
        /// The fixed sequence numbers 3 and 4 let Blazor's diff match these text frames across
        /// renders, so keep them constant.
        /// </summary>
        protected RenderFragment PageTitle => b => { b.AddContent(3, "Raporlar - "); b.AddContent(4, "Talvirio"); };

        protected RenderFragment IntroText => b =>
        {
            // Added as raw markup, so the br tag renders as a line break, not escaped text.
            b.AddMarkupContent(14, "\n                Bilgisayarların gönderdiği envanterden hazırlanan raporlar: donanım, işletim sistemi, monitörler, ağ\n                bağlantısı, antivirüs, garanti, uzak bağlantı geçmişi ve diğerleri.<br>\n                Bir rapor kartını seçince ayrıntı listesi açılır; listeler Excel/CSV olarak indirilebilir. Envanter bilgisayarlardan\n                yaklaşık 6 saatte bir gelir, yani rapor son gönderilen durumu gösterir.\n            ");
        };

        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            /// <summary>
            /// Selects server-side interactive rendering.
            /// </summary>
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
