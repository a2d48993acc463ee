/*
 * Renders the user guide page at /kilavuz from the static Bolumler data: a title, a print button,
 * a search box, a table of contents and the full text of every section and topic. Typing in the
 * search box writes to _arama. Each render then re-evaluates Gorunen and GorunenKonular, which
 * filter sections and topics with AramaMetni.Icerir, so the contents list, the result count and
 * the body all show the same filtered set. Bicim turns each description, step and note into markup
 * by HTML-encoding it and turning paired ** markers into bold tags. A print stylesheet hides the
 * surrounding layout while this page is shown.
 */
#pragma warning disable 1591

namespace MerkezKontrol.Web.Components.Pages
{
    #region Related components
    using Microsoft.AspNetCore.Components;
    #endregion
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/kilavuz")]
    [Kilavuz.__PrivateComponentRenderModeAttribute]
    public partial class Kilavuz : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// Runs on every render. Gorunen and GorunenKonular are computed properties, so each render
        /// re-applies the search to the current _arama and there is no stored result to invalidate
        /// when the term changes.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(2, "Kullanım Kılavuzu - ");
                __builder2.AddContent(3, "Hilamma");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(4, "\n\n\n");
            // The :has(.kilavuz-sayfa) selector limits these print rules to pages that contain
            // this component's root div, so printing other pages is unaffected. The second block
            // lets the layout containers grow to full height, so a long guide flows across printed
            // pages instead of being clipped to the scroll area.
            __builder.AddMarkupContent(5, "<style b-r30cbgdvxn>@media print {\n        body:has(.kilavuz-sayfa) .sidebar,\n        body:has(.kilavuz-sayfa) .sidebar-ac,\n        body:has(.kilavuz-sayfa) .sidebar-ortu,\n        body:has(.kilavuz-sayfa) .remote-tab-bar,\n        body:has(.kilavuz-sayfa) .app-footer,\n        body:has(.kilavuz-sayfa) .yetki-eksik-serit,\n        body:has(.kilavuz-sayfa) .mk-yukari { display: none !important; }\n        body:has(.kilavuz-sayfa) .app-layout,\n        body:has(.kilavuz-sayfa) .main-content,\n        body:has(.kilavuz-sayfa) .content-area {\n            height: auto !important; overflow: visible !important;\n            margin: 0 !important; padding: 0 !important; display: block !important;\n        }\n    }\n</style>\n\n");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "kilavuz-sayfa");
            __builder.AddAttribute(8, "b-r30cbgdvxn");
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "me-page-header");
            __builder.AddAttribute(11, "b-r30cbgdvxn");
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "b-r30cbgdvxn");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "me-page-title");
            __builder.AddAttribute(16, "b-r30cbgdvxn");
            __builder.AddMarkupContent(17, "<svg width=\"22\" height=\"22\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" b-r30cbgdvxn><path d=\"M2 3h6a4 4 0 0 1 4 4v14a3 3 0 0 0-3-3H2z\" b-r30cbgdvxn></path><path d=\"M22 3h-6a4 4 0 0 0-4 4v14a3 3 0 0 1 3-3h7z\" b-r30cbgdvxn></path></svg>\n                Kullanım Kılavuzu\n                ");
            __builder.OpenComponent<global::MerkezKontrol.Web.Components.Shared.SayfaNotu>(18);
            __builder.AddAttribute(19, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(20, "\n                    Panelin ekranlarının ne işe yaradığını ve günlük işlerin adım adım nasıl yapıldığını anlatır.<br b-r30cbgdvxn>\n                    Üstteki kutuya bir kelime yazarak ilgili konuları süzebilirsiniz (ör. ");
                __builder2.AddMarkupContent(21, "<b b-r30cbgdvxn>pano</b>, ");
                __builder2.AddMarkupContent(22, "<b b-r30cbgdvxn>usb</b>, ");
                __builder2.AddMarkupContent(23, "<b b-r30cbgdvxn>yetki</b>).\n                    Her konunun altındaki bağlantı sizi doğrudan o ekrana götürür.<br b-r30cbgdvxn>\n                    Bazı ekranlar yalnızca ilgili yetkisi olan kullanıcıya görünür; menünüzde olmayan bir ekran için yöneticinize başvurun.\n                ");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\n        ");
            // window.print() runs entirely in the browser with no server round trip; the @media
            // print rules above decide what reaches the paper.
            __builder.AddMarkupContent(25, "<button type=\"button\" class=\"btn btn-sm btn-secondary kilavuz-yazdir\" onclick=\"window.print()\" b-r30cbgdvxn>Yazdır</button>");
            __builder.CloseElement();
            __builder.AddMarkupContent(26, "\n\n    ");
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "class", "kilavuz-arac");
            __builder.AddAttribute(29, "b-r30cbgdvxn");
            __builder.OpenElement(30, "input");
            __builder.AddAttribute(31, "type", "text");
            __builder.AddAttribute(32, "class", "form-input liste-arama");
            __builder.AddAttribute(33, "placeholder", "Kılavuzda ara...");
            __builder.AddAttribute(34, "aria-label", "Kılavuzda ara");
            __builder.AddAttribute(35, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_arama));
            // The binder fires on oninput rather than onchange, so _arama changes on every
            // keystroke and the filter updates while the user types. The line after it tells the
            // renderer that this event updates the value attribute.
            __builder.AddAttribute(36, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _arama = __value, _arama));
            __builder.SetUpdatesAttributeName("value");
            __builder.AddAttribute(37, "b-r30cbgdvxn");
            __builder.CloseElement();
            // The result count and the Temizle button appear only while a non-blank term is
            // active. Whitespace-only input counts as no search, the same test Gorunen and
            // GorunenKonular use.
            if (!string.IsNullOrWhiteSpace(_arama))
            {
                __builder.OpenElement(38, "span");
                __builder.AddAttribute(39, "class", "kilavuz-sonuc");
                __builder.AddAttribute(40, "b-r30cbgdvxn");
                __builder.AddContent(41, SonucMetni);
                __builder.CloseElement();
                __builder.AddMarkupContent(42, "\n            ");
                __builder.OpenElement(43, "button");
                __builder.AddAttribute(44, "type", "button");
                __builder.AddAttribute(45, "class", "btn btn-sm btn-secondary");
                // Setting _arama to empty re-renders through the EventCallback, which brings back
                // every section and removes this block.
                __builder.AddAttribute(46, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _arama = string.Empty));
                __builder.AddAttribute(47, "b-r30cbgdvxn");
                __builder.AddContent(48, "Temizle");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(49, "\n\n    ");
            __builder.OpenElement(50, "div");
            __builder.AddAttribute(51, "class", "kilavuz-govde");
            __builder.AddAttribute(52, "b-r30cbgdvxn");
            __builder.OpenElement(53, "nav");
            __builder.AddAttribute(54, "class", "kilavuz-icindekiler");
            __builder.AddAttribute(55, "aria-label", "İçindekiler");
            __builder.AddAttribute(56, "b-r30cbgdvxn");
            __builder.OpenElement(57, "details");
            __builder.AddAttribute(58, "open");
            __builder.AddAttribute(59, "b-r30cbgdvxn");
            __builder.AddMarkupContent(60, "<summary b-r30cbgdvxn>İçindekiler</summary>\n                ");
            __builder.OpenElement(61, "ol");
            __builder.AddAttribute(62, "b-r30cbgdvxn");
            // Only sections that pass the filter are listed. Each link is the page route plus a
            // fragment equal to the section's Id, which points at the id set on the matching
            // section element below.
            foreach (var b in Gorunen)
            {
                __builder.OpenElement(63, "li");
                __builder.AddAttribute(64, "b-r30cbgdvxn");
                __builder.OpenElement(65, "a");
                __builder.AddAttribute(66, "href", "kilavuz#" + (b.Id));
                __builder.AddAttribute(67, "b-r30cbgdvxn");
                __builder.AddContent(68, b.Baslik);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(69, "\n\n        ");
            __builder.OpenElement(70, "div");
            __builder.AddAttribute(71, "class", "kilavuz-icerik");
            __builder.AddAttribute(72, "b-r30cbgdvxn");
            // With a blank term Gorunen returns all of Bolumler, which is not empty. An empty
            // result can therefore happen only during a search, so _arama below is always the term
            // that found nothing.
            if (!Gorunen.Any())
            {
                __builder.OpenElement(73, "div");
                __builder.AddAttribute(74, "class", "kilavuz-bos");
                __builder.AddAttribute(75, "b-r30cbgdvxn");
                __builder.AddMarkupContent(76, "\n                    \"");
                // AddContent writes the typed term as a text node, so any markup characters in it
                // appear as typed inside the quotes.
                __builder.AddContent(77, _arama);
                __builder.AddMarkupContent(78, "\" için bir konu bulunamadı. Daha kısa ya da farklı bir kelime deneyin.\n                ");
                __builder.CloseElement();
            }
            // Each section's topic list is built once with ToList, so the topic filter runs once
            // per section in this loop, and sections keep their Bolumler order.
            foreach (var (b, konular) in Gorunen.Select(b => (b, konular: GorunenKonular(b).ToList())))
            {
                __builder.OpenElement(79, "section");
                __builder.AddAttribute(80, "class", "kilavuz-bolum");
                // This id is the target of the contents link built from the same Id.
                __builder.AddAttribute(81, "id", b.Id);
                __builder.AddAttribute(82, "b-r30cbgdvxn");
                __builder.OpenElement(83, "h2");
                __builder.AddAttribute(84, "b-r30cbgdvxn");
                __builder.AddContent(85, b.Baslik);
                __builder.CloseElement();
                // Ozet is nullable, and the sss section has none, so the summary paragraph is left
                // out when it is missing or empty.
                if (!string.IsNullOrEmpty(b.Ozet))
                {
                    __builder.OpenElement(86, "p");
                    __builder.AddAttribute(87, "class", "kilavuz-ozet");
                    __builder.AddAttribute(88, "b-r30cbgdvxn");
                    // Only summaries, descriptions, steps and notes go through Bicim. Titles are
                    // added as plain text, so ** in a Baslik would show literally.
                    __builder.AddContent(89, Bicim(b.Ozet));
                    __builder.CloseElement();
                }
                foreach (var k in konular)
                {
                    __builder.OpenElement(90, "article");
                    __builder.AddAttribute(91, "class", "kilavuz-konu");
                    __builder.AddAttribute(92, "b-r30cbgdvxn");
                    __builder.OpenElement(93, "h3");
                    __builder.AddAttribute(94, "b-r30cbgdvxn");
                    __builder.AddContent(95, k.Baslik);
                    __builder.CloseElement();
                    if (!string.IsNullOrEmpty(k.Aciklama))
                    {
                        __builder.OpenElement(96, "p");
                        __builder.AddAttribute(97, "b-r30cbgdvxn");
                        __builder.AddContent(98, Bicim(k.Aciklama));
                        __builder.CloseElement();
                    }
                    // Adimlar and Notlar are always arrays in the data, with Yok for none, so
                    // Length alone decides whether each list is drawn. Topics such as Bilgi
                    // Bankası, which have neither, render only their title, description and link.
                    if (k.Adimlar.Length > 0)
                    {
                        __builder.OpenElement(99, "ol");
                        __builder.AddAttribute(100, "class", "kilavuz-adimlar");
                        __builder.AddAttribute(101, "b-r30cbgdvxn");
                        foreach (var s in k.Adimlar)
                        {
                            __builder.OpenElement(102, "li");
                            __builder.AddAttribute(103, "b-r30cbgdvxn");
                            __builder.AddContent(104, Bicim(s));
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    if (k.Notlar.Length > 0)
                    {
                        __builder.OpenElement(105, "div");
                        __builder.AddAttribute(106, "class", "kilavuz-not");
                        __builder.AddAttribute(107, "b-r30cbgdvxn");
                        __builder.AddMarkupContent(108, "<div class=\"kilavuz-not-baslik\" b-r30cbgdvxn>Dikkat</div>\n                                    ");
                        __builder.OpenElement(109, "ul");
                        __builder.AddAttribute(110, "b-r30cbgdvxn");
                        foreach (var n in k.Notlar)
                        {
                            __builder.OpenElement(111, "li");
                            __builder.AddAttribute(112, "b-r30cbgdvxn");
                            __builder.AddContent(113, Bicim(n));
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    // Ekran is a relative route, some with a query string such as
                    // software?tab=katalog. Topics without one get no link.
                    if (!string.IsNullOrEmpty(k.Ekran))
                    {
                        __builder.OpenElement(114, "a");
                        __builder.AddAttribute(115, "class", "kilavuz-git");
                        __builder.AddAttribute(116, "href", k.Ekran);
                        __builder.AddAttribute(117, "b-r30cbgdvxn");
                        __builder.AddContent(118, "Ekrana git →");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998

    [Inject] private MerkezKontrol.Web.Services.AuthStateService Auth { get; set; } = null!;

    /// <summary>
    /// Starts empty so the first render shows the whole guide. The Temizle button resets to this
    /// same value.
    /// </summary>
    private string _arama = string.Empty;

    /// <summary>
    /// A section is kept when its own title matches or when any of its topics matches through
    /// KonuEslesir. A term found only in one topic's notes keeps that section, and GorunenKonular
    /// then shows just that topic. A term found in a section title keeps the section with all of
    /// its topics.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Bolum> Gorunen =>
        !string.IsNullOrWhiteSpace(_arama)
            ? Bolumler.Where(b => MerkezKontrol.Shared.AramaMetni.Icerir(b.Baslik, _arama) || b.Konular.Any(KonuEslesir))
            : Bolumler;

    // Bölüm başlığı eşleşirse bölümün bütün konuları gösterilir.
    private System.Collections.Generic.IEnumerable<Konu> GorunenKonular(Bolum b) =>
        !string.IsNullOrWhiteSpace(_arama) && !MerkezKontrol.Shared.AramaMetni.Icerir(b.Baslik, _arama)
            ? b.Konular.Where(KonuEslesir) : b.Konular;

    // Arama başlıkta, anlatımda, adımlarda ve notlarda yapılır.
    private bool KonuEslesir(Konu k) =>
        MerkezKontrol.Shared.AramaMetni.Icerir(k.Baslik, _arama)
        || MerkezKontrol.Shared.AramaMetni.Icerir(k.Aciklama, _arama)
        || k.Adimlar.Any(a => MerkezKontrol.Shared.AramaMetni.Icerir(a, _arama))
        || k.Notlar.Any(n => MerkezKontrol.Shared.AramaMetni.Icerir(n, _arama));

    private string SonucMetni
    {
        get
        {
            // Counts topics, not sections, using the same two filters as the body, so the number
            // matches what is shown. For example, a term matching the title 1. Başlarken adds all
            // 5 of its topics. This is a separate pass from the render loop, so the filter runs
            // again here.
            var sayi = Gorunen.Sum(b => GorunenKonular(b).Count());
            return sayi > 0 ? $"{sayi} konu bulundu" : "Sonuç yok";
        }
    }

    /// <summary>
    /// **kalın** işaretlerini &lt;b&gt; etiketine çevirir. Metin önce
    /// HTML olarak kodlanır; yalnızca burada üretilen etiketler ham geçer.
    /// </summary>
    private static MarkupString Bicim(string metin)
    {
        // Encoding first makes any < or & in guide text display literally. HtmlEncode leaves
        // asterisks alone, so the ** markers survive for the split below.
        var guvenli = System.Net.WebUtility.HtmlEncode(metin);

        // Splitting on ** puts marked text at odd indexes. For example, "a **b** c" gives ["a ",
        // "b", " c"]; index 1 is odd and not last, so it becomes <b>b</b>.
        var parcalar = guvenli.Split("**");
        var sonuc = new System.Text.StringBuilder();
        for (var j = 0; j < parcalar.Length; j++)
        {
            // An odd index that is also the last one means the marker was never closed. For
            // example, "a **b" gives ["a ", "b"]; index 1 is last, so the ** is written back and
            // "b" stays plain rather than opening a tag with no end.
            if (j % 2 == 1 && j < parcalar.Length - 1)
                sonuc.Append("<b>").Append(parcalar[j]).Append("</b>");
            else if (j % 2 == 1)
                sonuc.Append("**").Append(parcalar[j]);
            else
                sonuc.Append(parcalar[j]);
        }
        // MarkupString makes the renderer insert the string as HTML instead of escaping it again,
        // which is why the encoding above is done first.
        return new MarkupString(sonuc.ToString());
    }

        /// <summary>
        /// Placed on the class, this gives the page the interactive server render mode. The oninput
        /// binding and the Temizle click need that mode to reach the component.
        /// </summary>
        private sealed class __PrivateComponentRenderModeAttribute : global::Microsoft.AspNetCore.Components.RenderModeAttribute
        {
            private static global::Microsoft.AspNetCore.Components.IComponentRenderMode ModeImpl => global::Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
            public override global::Microsoft.AspNetCore.Components.IComponentRenderMode Mode => ModeImpl;
        }
    }
}
