/*
 * Renders the whole root HTML document by hand in BuildRenderTree instead of from markup.
 * OnInitialized runs first: it reads the caller's remote IP from the current HTTP context, turns
 * IPv4-mapped addresses into plain IPv4, and asks IstemciIzService for a trace string kept in
 * _istemciIz. BuildRenderTree then writes the head (stylesheets, icons, an interactive HeadOutlet)
 * and the body (an inline script exposing the trace, the interactive Routes component, reconnect
 * markup and styles, the page scripts, then a manual Blazor start). Stil and Betik share the
 * caller's sequence counter by ref and add the assembly version to each URL.
 */
using System.Reflection;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

using MerkezKontrol.Web.Services;

namespace MerkezKontrol.Web.Components;

/// <summary>
/// Kok sayfa: head, stiller, betikler ve yeniden baglanma penceresi.
/// Istemcinin IP adresinden olusturulan iz, sayfaya window.mkIstemciIz olarak yazilir;
/// window.mkIzAl ile okunur.
/// </summary>
public class App : ComponentBase
{
    /// <summary>
    /// Starts hidden with display:none; the rules in YenidenBaglanmaStili show it only when the
    /// element carries one of the components-reconnect-show, -failed or -rejected classes. Its
    /// button reloads the whole page.
    /// </summary>
    private const string YenidenBaglanmaPenceresi =
        "<div id=\"components-reconnect-modal\" style=\"display:none;\"><div class=\"blazor-reconnect-overlay\"><div class=\"blazor-reconnect-dialog\"><div class=\"blazor-reconnect-icon\"><svg width=\"40\" height=\"40\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M1 1l22 22\"></path><path d=\"M16.72 11.06A10.94 10.94 0 0 1 19 12.55\"></path><path d=\"M5 12.55a10.94 10.94 0 0 1 5.17-2.39\"></path><path d=\"M10.71 5.05A16 16 0 0 1 22.56 9\"></path><path d=\"M1.42 9a15.91 15.91 0 0 1 4.7-2.88\"></path><path d=\"M8.53 16.11a6 6 0 0 1 6.95 0\"></path><line x1=\"12\" y1=\"20\" x2=\"12.01\" y2=\"20\"></line></svg></div>\n                <h3 class=\"blazor-reconnect-title\">Bağlantı Koptu</h3>\n                <p class=\"blazor-reconnect-text\">Sunucuya yeniden bağlanılmaya çalışılıyor...</p>\n                <div class=\"blazor-reconnect-spinner\"></div>\n                <button class=\"blazor-reconnect-btn\" onclick=\"location.reload()\">Sayfayı Yenile</button></div></div></div>\n\n    ";

    /// <summary>
    /// In the failed and rejected states the text turns to the danger colour, gets an extra
    /// sentence appended through ::after, and the spinner is hidden.
    /// </summary>
    private const string YenidenBaglanmaStili =
        "<style>\n        #components-reconnect-modal.components-reconnect-show,\n        #components-reconnect-modal.components-reconnect-failed,\n        #components-reconnect-modal.components-reconnect-rejected {\n            display: flex !important;\n        }\n        .blazor-reconnect-overlay {\n            position:fixed; inset: 0; background: rgba(0,0,0,.7); z-index: 99999;\n            display: flex; align-items: center; justify-content: center;\n            backdrop-filter: blur(4px); -webkit-backdrop-filter: blur(4px);\n        }\n        .blazor-reconnect-dialog {\n            background: #1a1a2e; border: 1px solid rgba(255,255,255,.1); border-radius: 16px;\n            padding: 40px; text-align: center; max-width: 380px; width: 90%;\n            box-shadow: 0 24px 80px rgba(0,0,0,.5);\n        }\n        .blazor-reconnect-icon {\n            width: 72px; height: 72px; border-radius: 50%; margin: 0 auto 20px;\n            background: rgba(239,68,68,.1); color: var(--danger-text);\n            display: flex; align-items: center; justify-content: center;\n        }\n        .blazor-reconnect-title {\n            margin: 0 0 8px; font-size: 1.15rem; font-weight: 600; color: var(--text-primary);\n        }\n        .blazor-reconnect-text {\n            margin: 0 0 24px; font-size: .85rem; color: var(--text-muted); line-height: 1.5;\n        }\n        .blazor-reconnect-spinner {\n            width: 32px; height: 32px; border: 3px solid rgba(255,255,255,.1);\n            border-top-color: #3b82f6; border-radius: 50%; margin: 0 auto 20px;\n            animation: blazor-spin 1s linear infinite;\n        }\n        @keyframes blazor-spin { to { transform: rotate(360deg); } }\n\n        #components-reconnect-modal.components-reconnect-failed .blazor-reconnect-text,\n        #components-reconnect-modal.components-reconnect-rejected .blazor-reconnect-text {\n            color: var(--danger-text);\n        }\n        #components-reconnect-modal.components-reconnect-failed .blazor-reconnect-text::after {\n            content: \" Bağlantı kurulamadı.\";\n        }\n        #components-reconnect-modal.components-reconnect-rejected .blazor-reconnect-text::after {\n            content: \" Oturum sona erdi.\";\n        }\n        #components-reconnect-modal.components-reconnect-failed .blazor-reconnect-spinner,\n        #components-reconnect-modal.components-reconnect-rejected .blazor-reconnect-spinner {\n            display: none;\n        }\n        .blazor-reconnect-btn {\n            background: var(--accent-fill); color: white; border: none; border-radius: 8px;\n            padding: 10px 28px; font-size: .88rem; font-weight: 500; cursor: pointer;\n            transition: background .2s;\n        }\n        .blazor-reconnect-btn:hover { background: #2563eb; }\n    </style>\n\n    ";

    /// <summary>
    /// Needs two things to exist before it runs: blazor.web.js, loaded with autostart="false" so
    /// that Blazor waits for this call, and window.mkDevre from js/devre.js. Both are emitted
    /// earlier in the body. The server timeout is 60000 ms and the keep-alive interval is 5000 ms.
    /// </summary>
    private const string BlazorBaslat =
        "<script>\n        Blazor.start({\n            circuit: {\n                // NABIZ IKI YONLU OLMALI. Sunucu tarafi 5 saniyede bir\n                // gonderiyor (Program.cs), ama yoldaki bir ara katman\n                // (Cloudflare Tunnel, kurum guvenlik duvari, NAT) cogu zaman\n                // YUKARI yondeki sessizlige de bakar; istemci de nabiz\n                // atmazsa baglanti yine bosta sayilabilir. Istemcinin\n                // zaman asimi da sunucununkiyle hizalanir: varsayilan 30\n                // saniye, tek bir gecikmede devreyi dusurmeye yetiyordu.\n                configureSignalR: function (builder) {\n                    builder.withServerTimeout(60000).withKeepAliveInterval(5000);\n                },\n                // Ozel isleyici yerlesik yeniden baglanmayi KAPATIR; denemeyi\n                // devre.js yapar ve geri gelince sayfayi YENILEMEZ (acik uzak\n                // oturumlar korunur). Eskiden burada yalnizca pencere aciliyordu ve\n                // panel koptuktan sonra hic denemiyordu.\n                reconnectionHandler: window.mkDevre.isleyici\n            }\n        });\n    </script>\n    ";

    /// <summary>
    /// Registration runs only when navigator has serviceWorker. Otherwise it writes one
    /// console.info line, so the page loads without throwing.
    /// </summary>
    private const string ServiceWorkerKaydi =
        "<script>\n        // PWA (service worker) GUVENLI BAGLAM ister: https ya da localhost. Kurumun paneli\n        // http://<ip>:5000 olarak yayindaysa navigator.serviceWorker TANIMSIZDIR ve\n        // kosulsuz \"register\" cagrisi her sayfa aciliste TypeError atiyordu — bu betik\n        // blogu olüyor, konsol hatayla doluyor ve sebebi hicbir yerde yazmiyordu.\n        if ('serviceWorker' in navigator) {\n            navigator.serviceWorker.register('sw.js').then(\n                function(r) { console.log('SW OK', r.scope); },\n                function(e) { console.error('SW FAIL', e); }\n            );\n        } else {\n            console.info('PWA kapali: panel guvenli baglamda degil (https ya da localhost gerekir).');\n        }\n    </script>";

    /// <summary>
    /// Emitted in this order, so later sheets such as app.css win over Bootstrap when their rules
    /// have equal specificity.
    /// </summary>
    private static readonly string[] Stiller =
    {
        "bootstrap/bootstrap.min.css",
        "sweetalert2/sweetalert2.min.css",
        "app.css",
        "MerkezKontrol.Web.styles.css",
    };

    /// <summary>
    /// Emitted in this order and before blazor.web.js. js/devre.js has to stay ahead of
    /// BlazorBaslat, because that script reads window.mkDevre.isleyici.
    /// </summary>
    private static readonly string[] Betikler =
    {
        "sweetalert2/sweetalert2.min.js",
        "js/mesaj.js",
        "js/theme.js",
        "js/navsearch.js",
        "js/navgroups.js",
        "js/tablepager.js",
        "js/arac.js",
        "js/topoloji.js",
        "js/devre.js",
    };

    /// <summary>
    /// Stays empty when there is no HTTP context or no remote IP. The page then gets
    /// window.mkIstemciIz = "" and mkIzAl returns "".
    /// </summary>
    private string _istemciIz = "";

    /// <summary>
    /// HttpContext is read through the null-conditional operator, so a missing context just leaves
    /// the trace empty.
    /// </summary>
    [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = default!;
    [Inject] private IstemciIzService Izler { get; set; } = default!;

    protected override void OnInitialized()
    {
        // Istemci IP adresinden iz olusturulur; IPv6'ya eslenmis IPv4 duz IPv4'e cevrilir.
        var ip = HttpContextAccessor.HttpContext?.Connection.RemoteIpAddress;
        if (ip != null)
        {
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            _istemciIz = Izler.Olustur(ip.ToString());
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // May be null. String concatenation then gives an empty value, e.g. "app.css?v=".
        var surum = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        // One counter is incremented for every frame, including those added inside Stil and Betik.
        // Because the arrays and steps never change, each frame gets the same distinct number on
        // every render.
        var sira = 0;

        builder.AddMarkupContent(sira++, "<!DOCTYPE html>\n");
        builder.OpenElement(sira++, "html");
        builder.AddAttribute(sira++, "lang", "tr");

        builder.OpenElement(sira++, "head");
        builder.AddMarkupContent(sira++, "<meta charset=\"utf-8\">\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, viewport-fit=cover\">\n    <base href=\"/\">\n    ");
        builder.OpenElement(sira++, "title");
        builder.AddContent(sira++, "Talvirio — Kurumsal Merkezi Kontrol Sistemi");
        builder.CloseElement();
        builder.AddMarkupContent(sira++, "\n    ");
        foreach (var stil in Stiller)
            Stil(builder, ref sira, stil, surum);
        builder.AddMarkupContent(sira++, "<link rel=\"icon\" type=\"image/x-icon\" href=\"favicon.ico\">\n    <link rel=\"manifest\" href=\"manifest.json\">\n    <meta name=\"theme-color\" content=\"#3b82f6\">\n    <meta name=\"mobile-web-app-capable\" content=\"yes\">\n    <meta name=\"apple-mobile-web-app-capable\" content=\"yes\">\n    <meta name=\"apple-mobile-web-app-status-bar-style\" content=\"black-translucent\">\n    <link rel=\"apple-touch-icon\" href=\"icons/icon-192.png\">\n    ");
        builder.OpenComponent<HeadOutlet>(sira++);
        // Made interactive so pages running on the server circuit can still change head content
        // such as the title.
        builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(sira++, "\n\n");

        builder.OpenElement(sira++, "body");
        builder.OpenElement(sira++, "script");
        // The surrounding JavaScript is raw markup, and only the trace goes through AddContent as
        // text. mkIzAl falls back to "" when the global is missing or empty.
        builder.AddMarkupContent(sira++, "window.mkIstemciIz = \"");
        builder.AddContent(sira++, _istemciIz);
        builder.AddMarkupContent(sira++, "\"; window.mkIzAl = function () { return window.mkIstemciIz || \"\"; };");
        builder.CloseElement();
        builder.AddMarkupContent(sira++, "\n\n    ");
        builder.OpenComponent<Routes>(sira++);
        // Rendering Routes in InteractiveServer mode puts every routed page on the server circuit
        // that BlazorBaslat configures.
        builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        builder.CloseComponent();
        builder.AddMarkupContent(sira++, "\n\n    ");
        builder.AddMarkupContent(sira++, YenidenBaglanmaPenceresi);
        builder.AddMarkupContent(sira++, YenidenBaglanmaStili);
        foreach (var betik in Betikler)
            Betik(builder, ref sira, betik, surum);
        // autostart="false" stops Blazor from starting by itself, so the Blazor.start call that
        // follows can pass the circuit options.
        builder.AddMarkupContent(sira++, "<script src=\"_framework/blazor.web.js\" autostart=\"false\"></script>\n    ");
        builder.AddMarkupContent(sira++, BlazorBaslat);
        // Loaded after Blazor has been started, and versioned like the other scripts.
        Betik(builder, ref sira, "js/remotecontrol.js", surum);
        builder.AddMarkupContent(sira++, ServiceWorkerKaydi);
        builder.CloseElement();

        builder.CloseElement();
    }

    private static void Stil(RenderTreeBuilder builder, ref int sira, string yol, string? surum)
    {
        builder.OpenElement(sira++, "link");
        builder.AddAttribute(sira++, "rel", "stylesheet");
        builder.AddAttribute(sira++, "href", yol + "?v=" + surum);
        builder.CloseElement();
        builder.AddMarkupContent(sira++, "\n    ");
    }

    private static void Betik(RenderTreeBuilder builder, ref int sira, string yol, string? surum)
    {
        builder.OpenElement(sira++, "script");
        builder.AddAttribute(sira++, "src", yol + "?v=" + surum);
        builder.CloseElement();
        builder.AddMarkupContent(sira++, "\n    ");
    }
}
