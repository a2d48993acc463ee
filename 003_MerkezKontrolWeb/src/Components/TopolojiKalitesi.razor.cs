/*
 * Shows how complete the network map data is, as a summary line of counts, the quality findings
 * split into map-breaking issues and improvement suggestions, and a table of manual link
 * corrections. Everything comes from the Veri parameter, and the component keeps no state of its
 * own. User actions go back to the parent through callbacks. One shows a device on the map by its
 * node id; the other undoes a manual correction by passing the whole entry, and that button is
 * offered only when Yonetebilir is true. Styles for its classes are emitted inline at the end of
 * each render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;
using System.Linq;

namespace MerkezKontrol.Web.Components
{
    /// <summary>
    /// Every render recomputes the lists from Veri, so the parent changes the output by supplying
    /// new data and re-rendering.
    /// </summary>
    public class TopolojiKalitesi : ComponentBase
    {
        [Parameter, EditorRequired] public AgTopolojiDto Veri { get; set; } = new();

        /// <summary>
        /// When false, the last column of the corrections table still renders, but its cells are
        /// empty, so the table keeps its shape.
        /// </summary>
        [Parameter] public bool Yonetebilir { get; set; }

        /// <summary>
        /// Receives the DugumId of the device on the clicked finding's row.
        /// </summary>
        [Parameter] public EventCallback<string> Goster { get; set; }

        /// <summary>
        /// Receives the whole manual entry the user chose to undo. Acting on it is up to the
        /// parent.
        /// </summary>
        [Parameter] public EventCallback<AgElleDto> ElleSil { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Kalite is split once by Onemli into two complementary lists, so each finding lands
            // in exactly one of them. These lists drive both the summary counts and the grouped
            // tables.
            var onemli = Veri.Kalite.Where(k => k.Onemli).ToList();
            var oneri = Veri.Kalite.Where(k => !k.Onemli).ToList();

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "topo-ozet");
            builder.OpenElement(2, "span");
            builder.OpenElement(3, "b");
            // Counts devices, not findings: three important findings on two devices show 2. The
            // suggestion count below counts findings one by one.
            builder.AddContent(4, onemli.Select(k => k.DugumId).Distinct().Count());
            builder.CloseElement();
            builder.AddMarkupContent(5, " cihazda haritayı bozan sorun");
            builder.CloseElement();
            builder.AddMarkupContent(6, "\n    ");
            builder.OpenElement(7, "span");
            builder.OpenElement(8, "b");
            builder.AddContent(9, oneri.Count);
            builder.CloseElement();
            builder.AddMarkupContent(10, " iyileştirme önerisi");
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n    ");
            builder.OpenElement(12, "span");
            builder.OpenElement(13, "b");
            builder.AddContent(14, Veri.Elle.Count);
            builder.CloseElement();
            builder.AddMarkupContent(15, " elle düzeltme");
            builder.CloseElement();
            builder.CloseElement();

            // An empty Kalite shows the "complete" message instead of either group, while the
            // summary counts above still render as 0.
            if (Veri.Kalite.Count == 0)
            {
                builder.AddMarkupContent(16, "<div class=\"topo-bos\"><b>Harita verisi eksiksiz.</b><br>Bütün switch'ler taranmış, komşularını bildiriyor ve konumları girilmiş.</div>");
            }
            else
            {
                // Tuples of heading, list and note let both groups share one rendering path, and
                // their order here is the display order.
                var gruplar = new[]
                {
                    ("Haritayı bozan sorunlar", onemli, "Bu cihazların bağlantıları eksik ya da tahmini çiziliyor."),
                    ("İyileştirme önerileri", oneri, "Harita çiziliyor; bunlar giderilirse daha okunur olur.")
                };
                foreach (var (baslik, liste, not) in gruplar)
                {
                    // A group with no entries gets neither a heading nor a table.
                    if (liste.Count == 0) continue;

                    builder.OpenElement(17, "h3");
                    builder.AddAttribute(18, "class", "tk-baslik");
                    builder.AddContent(19, baslik);
                    builder.AddContent(20, " ");
                    builder.OpenElement(21, "small");
                    builder.AddContent(22, not);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(23, "\n        ");
                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "class", "table-container");
                    builder.OpenElement(26, "table");
                    builder.AddAttribute(27, "class", "data-table");
                    builder.AddAttribute(28, "data-sayfalama", "kapali");
                    builder.AddMarkupContent(29, "<thead><tr><th>Cihaz</th><th>Sorun</th><th>Ne yapmalı</th><th></th></tr></thead>\n                ");
                    builder.OpenElement(30, "tbody");
                    foreach (var k in liste)
                    {
                        builder.OpenElement(31, "tr");
                        builder.OpenElement(32, "td");
                        builder.OpenElement(33, "b");
                        builder.AddContent(34, k.Ad);
                        builder.CloseElement();
                        // The IP line under the device name appears only when Ip is non-empty.
                        if (k.Ip.Length > 0)
                        {
                            builder.OpenElement(35, "div");
                            builder.AddAttribute(36, "class", "tk-soluk");
                            builder.AddContent(37, k.Ip);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.AddMarkupContent(38, "\n                            ");
                        builder.OpenElement(39, "td");
                        builder.AddContent(40, k.Sorun);
                        builder.CloseElement();
                        builder.AddMarkupContent(41, "\n                            ");
                        builder.OpenElement(42, "td");
                        builder.AddAttribute(43, "class", "tk-soluk");
                        builder.AddContent(44, k.Cozum);
                        builder.CloseElement();
                        builder.AddMarkupContent(45, "\n                            ");
                        builder.OpenElement(46, "td");
                        builder.OpenElement(47, "button");
                        builder.AddAttribute(48, "class", "btn btn-sm btn-secondary");
                        // The lambda captures this pass's k, because foreach variables are fresh
                        // per iteration, so each button reports its own row's device.
                        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Goster.InvokeAsync(k.DugumId)));
                        builder.AddMarkupContent(50, "Haritada göster");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            // This heading renders whether or not there are any findings.
            builder.AddMarkupContent(51, "<h3 class=\"tk-baslik\">Elle düzeltmeler <small>Tarama bu kayıtlara dokunmaz; geri alınana kadar geçerlidir.</small></h3>");
            if (Veri.Elle.Count == 0)
            {
                builder.AddMarkupContent(52, "<div class=\"topo-bos\">Elle eklenmiş ya da gizlenmiş bağlantı yok. Haritada bir switch'i seçip <b>Bağlantı ekle</b>'ye basarak eksik bağlantıyı, bir çizgiye tıklayıp <b>Gizle</b>'ye basarak yanlış bağlantıyı düzeltebilirsiniz.</div>");
            }
            else
            {
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "table-container");
                builder.OpenElement(55, "table");
                builder.AddAttribute(56, "class", "data-table");
                builder.AddAttribute(57, "data-sayfalama", "kapali");
                builder.AddMarkupContent(58, "<thead><tr><th>Tür</th><th>Bağlantı</th><th>Açıklama</th><th>Ekleyen</th><th></th></tr></thead>\n            ");
                builder.OpenElement(59, "tbody");
                foreach (var e in Veri.Elle)
                {
                    // Only a Tur of exactly "gizle" counts as a hidden link. Any other value,
                    // including other casing, is shown as an addition.
                    bool gizle = e.Tur == "gizle";
                    builder.OpenElement(60, "tr");
                    builder.OpenElement(61, "td");
                    builder.OpenElement(62, "span");
                    builder.AddAttribute(63, "class", "tk-rozet " + (gizle ? "gizle" : ""));
                    builder.AddContent(64, gizle ? "Gizlendi" : "Eklendi");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(65, "\n                        ");
                    builder.OpenElement(66, "td");
                    // Each end shows its name, or Ad's fallback when the name is empty, followed
                    // by its port in brackets when one is set, for example "sw1 [Gi0/1] — sw2".
                    builder.AddContent(67, Ad(e.AAd, e.A));
                    builder.AddContent(68, e.APort.Length > 0 ? " [" + e.APort + "]" : "");
                    builder.AddMarkupContent(69, " — ");
                    builder.AddContent(70, Ad(e.BAd, e.B));
                    builder.AddContent(71, e.BPort.Length > 0 ? " [" + e.BPort + "]" : "");
                    // Entries marked Etkisiz stay listed with a note whose wording depends on the
                    // type. A hide gets one saying the scan no longer finds the link; an addition
                    // gets one saying an end is missing from the map.
                    if (e.Etkisiz)
                    {
                        builder.OpenElement(72, "div");
                        builder.AddAttribute(73, "class", "tk-soluk");
                        builder.AddContent(74, gizle ? "Tarama bu bağlantıyı artık bulmuyor; kayıt gereksiz." : "Uçlardan biri haritada yok; çizilemiyor.");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(75, "\n                        ");
                    builder.OpenElement(76, "td");
                    builder.AddContent(77, e.Aciklama);
                    builder.CloseElement();
                    builder.AddMarkupContent(78, "\n                        ");
                    builder.OpenElement(79, "td");
                    builder.AddContent(80, e.Olusturan);
                    builder.OpenElement(81, "div");
                    builder.AddAttribute(82, "class", "tk-soluk");
                    // The creation time is shown under the creator's name, formatted through
                    // Saat.Bicim.
                    builder.AddContent(83, Saat.Bicim(e.Olusturma));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(84, "\n                        ");
                    builder.OpenElement(85, "td");
                    // The undo button is the only action on a manual entry, and it depends solely
                    // on Yonetebilir.
                    if (Yonetebilir)
                    {
                        builder.OpenElement(86, "button");
                        builder.AddAttribute(87, "class", "btn btn-sm btn-secondary");
                        // Captures this pass's e, so undo sends the entry of the row that was
                        // clicked.
                        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ElleSil.InvokeAsync(e)));
                        builder.AddContent(89, "Geri al");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.AddMarkupContent(90, "<style>\n    .tk-baslik { font-size: .92rem; font-weight: 700; color: var(--text-primary); margin: 18px 0 8px; }\n    .tk-baslik small { font-weight: 400; color: var(--text-secondary); font-size: .78rem; margin-left: 8px; }\n    .tk-soluk { color: var(--text-secondary); font-size: .8rem; }\n    .tk-rozet { font-size: .72rem; font-weight: 700; padding: 1px 8px; border-radius: 999px; border: 1px solid var(--success-text); color: var(--success-text); white-space: nowrap; }\n    .tk-rozet.gizle { border-color: var(--warning-text); color: var(--warning-text); }\n</style>");
        }

        /// <summary>
        /// When the name is empty, picks a fallback label from the id prefix: "b:" gives unknown
        /// section, "k:" gives unregistered neighbour, and anything else gives deleted device. For
        /// example, ("", "k:12") returns "kayıtlı olmayan komşu", while a non-empty name is
        /// returned unchanged.
        /// </summary>
        private static string Ad(string ad, string id) =>
            ad.Length > 0 ? ad : id.StartsWith("b:") ? "bilinmeyen bölüm"
            : id.StartsWith("k:") ? "kayıtlı olmayan komşu" : "silinmiş cihaz";

    }
}
