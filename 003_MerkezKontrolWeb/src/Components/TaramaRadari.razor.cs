/*
 * Renders an animated radar strip for a running scan: a circular radar with one dot per supplied
 * item, a title, an optional description, the elapsed time, an item count, a fixed note and an
 * inline stylesheet. On every render BuildRenderTree asks NoktaYerleri for dot positions and Sure
 * for the elapsed text. A one-second timer started in OnInitialized re-renders the component so
 * the elapsed time ticks, and Dispose stops it. Each dot's position and animation delay depend
 * only on its Id, so an item lands in the same place on every render.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Collections.Generic;
using System.Linq;

namespace MerkezKontrol.Web.Components
{
    public class TaramaRadari : ComponentBase, IDisposable
    {
        /// <summary>
        /// Belirgin göze çarpan başlık.
        /// </summary>
        [Parameter]
        public string Baslik { get; set; } = "Taranıyor...";

        /// <summary>
        /// Daha ayrıntılı açıklama.
        /// </summary>
        [Parameter]
        public string? Aciklama { get; set; }

        /// <summary>
        /// Label written after the item count, for example "12 bilinen cihaz". It is shown only
        /// when Noktalar is non-null.
        /// </summary>
        [Parameter]
        public string NoktaAdi { get; set; } = "bilinen cihaz";

        /// <summary>
        /// Items drawn as dots. A null collection hides both the dots and the count, while an empty
        /// one shows a count of 0. An item whose Hazir is false is drawn faded.
        /// </summary>
        [Parameter]
        public IReadOnlyCollection<(string Id, bool Hazir)>? Noktalar { get; set; }

        /// <summary>
        /// Sweep period in seconds, used to compute dot delays. It has to match the 3s durations
        /// hard-coded in the radar-don and radar-parla animations below, or the dots flash out of
        /// step with the sweep.
        /// </summary>
        private const double Donus = 3;
        /// <summary>
        /// Caps how many dots are drawn. The count text still shows the full Noktalar.Count.
        /// </summary>
        private const int EnCokNokta = 90;
        /// <summary>
        /// Captured when the instance is created, so the elapsed time counts from the component's
        /// creation and restarts if the component is recreated.
        /// </summary>
        private readonly DateTime _baslangic = DateTime.UtcNow;
        private System.Threading.Timer? _saat;

        /// <summary>
        /// Sequence numbers are fixed per call site and are reused on every loop pass, which is
        /// what Blazor's diffing expects. Each call site needs its own stable number.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "radar-serit");
            builder.AddAttribute(2, "role", "status");
            builder.AddAttribute(3, "aria-live", "polite");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "radar");
            builder.AddAttribute(6, "aria-hidden", "true");
            builder.AddMarkupContent(7, "<div class=\"radar-halka h1\"></div>\n        <div class=\"radar-halka h2\"></div>\n        <div class=\"radar-halka h3\"></div>\n        <div class=\"radar-arti\"></div>\n        <div class=\"radar-supurge\"></div>");
            // Dots come out in Noktalar order, at most EnCokNokta of them, with null Ids skipped.
            foreach (var (x, y, gecikme, soluk) in NoktaYerleri())
            {
                builder.OpenElement(8, "i");
                builder.AddAttribute(9, "class", "radar-nokta " + (soluk ? "soluk" : ""));
                // The negative delay makes each dot's animation start part-way through its cycle
                // instead of waiting.
                builder.AddAttribute(10, "style", "left:" + Y(x) + "%; top:" + Y(y) + "%; animation-delay:" + Y(gecikme) + "s;");
                builder.CloseElement();
            }
            builder.AddMarkupContent(11, "<div class=\"radar-merkez\"></div>");
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n    ");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "radar-metin");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "radar-baslik");
            builder.AddContent(17, Baslik);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(Aciklama))
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "radar-aciklama");
                builder.AddContent(20, Aciklama);
                builder.CloseElement();
            }
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "radar-sayilar");
            builder.OpenElement(23, "span");
            builder.OpenElement(24, "b");
            // Sure reads the clock at render time, so this value advances only when the timer
            // forces a re-render.
            builder.AddContent(25, Sure());
            builder.CloseElement();
            builder.AddMarkupContent(26, " geçen süre");
            builder.CloseElement();
            if (Noktalar != null)
            {
                builder.OpenElement(27, "span");
                builder.OpenElement(28, "b");
                builder.AddContent(29, Noktalar.Count);
                builder.CloseElement();
                builder.AddContent(30, " ");
                builder.AddContent(31, NoktaAdi);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n        ");
            builder.AddMarkupContent(33, "<div class=\"radar-aciklama\">Tarama arka planda sürer; başka sayfaya geçebilirsiniz, bitince sonuç burada yazar.</div>");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(34, "\n\n");
            builder.AddMarkupContent(35, "<style>\n    .radar-serit { display: flex; flex-wrap: wrap; align-items: center; gap: 18px; padding: 14px 18px; margin-bottom: 14px; border: 1px solid var(--border-color); border-radius: 12px; background: var(--bg-card); }\n    .radar { --radar-renk: var(--success-text); position: relative; width: 132px; height: 132px; flex: 0 0 auto; border-radius: 50%; overflow: hidden;\n        background: radial-gradient(circle, color-mix(in srgb, var(--radar-renk) 10%, var(--bg-primary)) 0%, var(--bg-primary) 72%); border: 1.5px solid color-mix(in srgb, var(--radar-renk) 55%, transparent); }\n    .radar-halka { position: absolute; border-radius: 50%; border: 1px solid color-mix(in srgb, var(--radar-renk) 30%, transparent); inset: 0; margin: auto; }\n    .radar-halka.h1 { width: 75%; height: 75%; }\n    .radar-halka.h2 { width: 50%; height: 50%; }\n    .radar-halka.h3 { width: 25%; height: 25%; }\n    .radar-arti { position: absolute; inset: 0;\n        background: linear-gradient(color-mix(in srgb, var(--radar-renk) 28%, transparent), color-mix(in srgb, var(--radar-renk) 28%, transparent)) center / 1px 100% no-repeat,\n                    linear-gradient(color-mix(in srgb, var(--radar-renk) 28%, transparent), color-mix(in srgb, var(--radar-renk) 28%, transparent)) center / 100% 1px no-repeat; }\n    .radar-supurge { position: absolute; inset: 0; border-radius: 50%;\n        background: conic-gradient(from 0deg, transparent 0deg, transparent 290deg, color-mix(in srgb, var(--radar-renk) 55%, transparent) 359deg, transparent 360deg); }\n    .radar-merkez { position: absolute; left: 50%; top: 50%; width: 6px; height: 6px; margin: -3px 0 0 -3px; border-radius: 50%; background: var(--radar-renk); }\n    .radar-nokta { position: absolute; width: 5px; height: 5px; margin: -2.5px 0 0 -2.5px; border-radius: 50%; background: var(--radar-renk); opacity: .75; }\n    .radar-nokta.soluk { opacity: .3; }\n    .radar-metin { display: grid; gap: 4px; min-width: 0; flex: 1 1 240px; }\n    .radar-baslik { font-size: .98rem; font-weight: 700; color: var(--text-primary); }\n    .radar-aciklama { font-size: .8rem; color: var(--text-secondary); line-height: 1.45; }\n    .radar-sayilar { display: flex; flex-wrap: wrap; gap: 4px 18px; font-size: .82rem; color: var(--text-secondary); }\n    .radar-sayilar b { color: var(--text-primary); font-variant-numeric: tabular-nums; font-size: 1rem; }\n    @media (prefers-reduced-motion: no-preference) {\n        .radar-supurge { animation: radar-don 3s linear infinite; }\n        .radar-nokta { animation: radar-parla 3s linear infinite; }\n        .radar-nokta.soluk { animation-name: radar-parla-soluk; }\n    }\n    @keyframes radar-don { to { transform: rotate(360deg); } }\n    @keyframes radar-parla { 0% { opacity: 1; transform: scale(1.9); box-shadow: 0 0 8px var(--radar-renk); } 35% { opacity: .75; transform: scale(1); box-shadow: none; } 100% { opacity: .35; transform: scale(1); } }\n    @keyframes radar-parla-soluk { 0% { opacity: .8; transform: scale(1.5); } 35% { opacity: .3; transform: scale(1); } 100% { opacity: .15; transform: scale(1); } }\n</style>");
        }

        protected override void OnInitialized()
        {
            // The first tick comes after one second and then every second. The callback runs on a
            // thread-pool thread, so StateHasChanged is routed through InvokeAsync onto the
            // renderer's dispatcher.
            _saat = new System.Threading.Timer(_ => InvokeAsync(StateHasChanged), null, 1000, 1000);
        }

        /// <summary>
        /// Stops the timer when the component is removed. Without this, the callback would keep
        /// re-rendering a discarded component.
        /// </summary>
        public void Dispose() => _saat?.Dispose();

        /// <summary>
        /// Under a minute it gives whole seconds only, for example 42 s -&gt; "42 sn". Otherwise it
        /// gives whole minutes plus two-digit seconds, for example 125 s -&gt; "2 dk 05 sn".
        /// </summary>
        private string Sure()
        {
            var gecen = DateTime.UtcNow - _baslangic;
            return gecen.TotalMinutes < 1
                ? $"{gecen.Seconds} sn"
                : $"{(int)gecen.TotalMinutes} dk {gecen.Seconds:00} sn";
        }

        /// <summary>
        /// Yields percent coordinates inside the radar box, centred on (50, 50), plus an animation
        /// delay in seconds and a faded flag that is the inverse of Hazir.
        /// </summary>
        private IEnumerable<(double X, double Y, double Gecikme, bool Hazir)> NoktaYerleri()
        {
            if (Noktalar == null) yield break;
            foreach (var (Id, Hazir) in Noktalar.Take(EnCokNokta))
            {
                if (Id == null) continue;
                // Hashes the Id by xoring in each character and then multiplying, with uint
                // arithmetic wrapping on overflow. The result is stable for a given Id and
                // supplies the radius, plus the angle when the Id has no numeric suffix.
                uint hash = 2166136261;
                foreach (var ch in Id) hash = (hash ^ ch) * 16777619;

                int uc = Id.LastIndexOf('.');
                int son = uc >= 0 && int.TryParse(Id[(uc + 1)..], out var o) ? o : (int)(hash % 256);
                double aci = (double)son / 256 * 360;
                // The radius is 16 to 45 percent from the centre. It comes from hash bits above
                // the low byte, so it varies independently of a hash-based angle.
                double uzaklik = 16 + (hash >> 8) % 30;
                // Subtracting 90 degrees puts angle 0 at the top and runs clockwise, because
                // screen y grows downward. For example, suffix 64 gives 90 degrees and rad 0, so
                // the dot sits at (50+r, 50) with a delay of 90/360*3-3 = -2.25 s. Its flash
                // therefore peaks 0.75 s into each cycle, when the sweep has turned a quarter.
                double rad = (aci - 90) * Math.PI / 180;
                yield return (50 + uzaklik * Math.Cos(rad), 50 + uzaklik * Math.Sin(rad),
                    aci / 360 * Donus - Donus, !Hazir);
            }
        }

        /// <summary>
        /// Uses the invariant culture so CSS always gets "12.5" rather than a comma decimal under a
        /// culture such as Turkish, which the browser would not accept in left/top/animation-delay.
        /// </summary>
        private static string Y(double d) => Math.Round(d, 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
