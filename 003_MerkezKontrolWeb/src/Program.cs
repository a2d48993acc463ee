/*
 * Configures and runs a Blazor Server panel. The publish setting picks the host: HTTP.sys with a
 * certificate bound to the domain and port, or Kestrel, which takes its certificate from a
 * resolver on each handshake. Both branches decide whether HTTPS redirection is registered, and
 * the middleware pipeline later reads that decision. Services are registered before Build, and
 * middleware and endpoints are mapped after it. The proxy and download endpoints read tickets or
 * keys from singleton stores, so those stores are shared across all circuits and requests.
 */
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.HttpOverrides;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Web.Components;
using MerkezKontrol.Web.Services;

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Yayın ayarını HENÜZ Build'leşmeden okuyoruz.
        var yayin = YayinAyari.Oku(builder.Configuration);
        // Read once here and reused later, both for hosting choices and for the security headers
        // written on every response.
        var httpsAcik = builder.Configuration.GetValue<bool>("Https:Enabled");
        // Set in both branches and read after Build; the middleware is added only where
        // AddHttpsRedirection was also registered.
        bool httpsYonlendirme;

        // HTTP.sys yolu: Kestrel yerine HTTP.sys terminasyonu.
        if (yayin.HttpSys)
        {
            var certResolver = new ServerCertificateResolver(builder.Configuration);
            // A null certificate means either HTTPS is off or none was found; either way HTTP.sys
            // serves plain HTTP only.
            var tlsCertificate = httpsAcik ? certResolver.Current : null;
            if (httpsAcik && tlsCertificate == null)
            {
                Console.WriteLine("=======================================================================");
                Console.WriteLine("UYARI: HTTPS acik ama uygun sertifika bulunamadi; panel yalnizca HTTP ile yayinda.");
                Console.WriteLine("Aranan sertifika adi (Https:CertificateSubject): " + builder.Configuration["Https:CertificateSubject"]);
                Console.WriteLine(ServerCertificateResolver.DepoOzeti());
                Console.WriteLine("=======================================================================");
            }
            // This flag drives the certificate binding, the URL prefix list and redirection
            // together, so they cannot disagree.
            var certKullanildi = tlsCertificate != null;
            if (certKullanildi)
            {
                // The renewer's static identifier and the one passed to Bagla are the same
                // literal; keep them identical when changing either.
                HttpSysSertifikaYenileyici.UygulamaKimligi = "{B7F3C2A1-9E44-4D58-8C06-2F5A1D7E3B90}";
                HttpSysSertifika.Bagla(yayin.AlanAdi, yayin.HttpsPort, tlsCertificate!, "{B7F3C2A1-9E44-4D58-8C06-2F5A1D7E3B90}");
                // Registered only here, next to the hosted renewer that runs only when a
                // certificate was bound.
                builder.Services.AddSingleton(certResolver);
                builder.Services.AddSingleton(yayin);
                builder.Services.AddHostedService<HttpSysSertifikaYenileyici>();
            }

            builder.WebHost.UseHttpSys(secenek =>
            {
                // The prefix list depends on whether a certificate is in use, so https prefixes
                // appear only with a bound certificate.
                foreach (var onek in yayin.UrlOnekleri(certKullanildi))
                    secenek.UrlPrefixes.Add(onek);
            });

            // `https://` yalnız sertifika verildiyse açıktır; yoksa HTTPS'e yönlendirilmez.
            httpsYonlendirme = certKullanildi;
            if (httpsYonlendirme)
            {
                builder.Services.AddHttpsRedirection(secenek =>
                {
                    secenek.HttpsPort = yayin.HttpsPort;
                    // 308 keeps the request method and body, unlike 301 or 302.
                    secenek.RedirectStatusCode = StatusCodes.Status308PermanentRedirect;
                });
            }
        }
        else
        {
            // Https:Enabled kapalı ama adreslerde https:// var.
            if (!httpsAcik && ((builder.Configuration[WebHostDefaults.ServerUrlsKey] ?? "")
                    .Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Any(a => a.Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase))))
            {
                // No certificate subject applies in this case, so an empty string is passed.
                ServerCertificateResolver.HttpsSizDevamEt(builder,
                    "Yapilandirmada Https:Enabled = false ama panel https adresi ile baslatilmis.", "");
            }

            // Adreslerde hem https:// hem http:// varsa düz istekler 308 ile HTTPS'e yönlendirilir.
            var urlAdresleri = (builder.Configuration[WebHostDefaults.ServerUrlsKey] ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(a => a.Length > 0)
                .ToArray();
            var httpsUrl = urlAdresleri.FirstOrDefault(a => a.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
            httpsYonlendirme = httpsUrl is not null && urlAdresleri.Any(a => a.StartsWith("http://", StringComparison.OrdinalIgnoreCase));
            if (httpsYonlendirme)
            {
                // Hedef port: ilk https:// adresinin portu; yoksa 443. Sayı olmayan kalıntı (ör. "/") 443'e düşer.
                var hedefPort = int.TryParse(httpsUrl!.Split(':').Last().TrimEnd('/'), out var urlPort) && urlPort > 0 ? urlPort : 443;
                builder.Services.AddHttpsRedirection(secenek =>
                {
                    secenek.HttpsPort = hedefPort;
                    secenek.RedirectStatusCode = StatusCodes.Status308PermanentRedirect;
                });
            }

            if (httpsAcik)
            {
                var sertifikaCozucu = new ServerCertificateResolver(builder.Configuration);

                // Without a certificate the panel continues without HTTPS, and the configured
                // subject is passed along for the message.
                if (sertifikaCozucu.Current is null)
                {
                    ServerCertificateResolver.HttpsSizDevamEt(builder,
                        "Yapilandirmada HTTPS acik ama uygun sertifika bulunamadi.",
                        builder.Configuration["Https:CertificateSubject"] ?? "");
                }
                else
                {
                    builder.WebHost.ConfigureKestrel(kestrel =>
                    {
                        kestrel.ConfigureHttpsDefaults(https =>
                        {
                            // Sertifika her el sıkışmasında çözücüden alınır.
                            https.ServerCertificateSelector = (_, _) => sertifikaCozucu.Current;
                        });

                        // "urls" is the same key as WebHostDefaults.ServerUrlsKey used above.
                        var etkinUrlAdresleri = (builder.Configuration["urls"] ?? "")
                            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                        // The Length check matters because All returns true on an empty array.
                        if (etkinUrlAdresleri.Length > 0 && etkinUrlAdresleri.All(a => a.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                        {
                            // Tüm adresler https:// ise TLS uçlarına gelen düz HTTP istekleri yönlendirilir.
                            kestrel.ConfigureEndpointDefaults(uc => uc.Use(DuzHttpYonlendirici.Ara));
                        }
                    });
                }
            }
        }

        // Bağlantı dayanıklılığı (Blazor Server hub ayarları).
        builder.Services.AddRazorComponents()
            .AddInteractiveServerComponents()
            .AddHubOptions(options =>
            {
                // The server pings every 5 s and drops a client that sends nothing for 60 s; the
                // handshake must finish within 30 s.
                options.KeepAliveInterval = TimeSpan.FromSeconds(5);
                options.ClientTimeoutInterval = TimeSpan.FromSeconds(60);
                options.HandshakeTimeout = TimeSpan.FromSeconds(30);
            });

        builder.Services.Configure<CircuitOptions>(options =>
        {
            // A disconnected circuit can be resumed for up to 24 hours, with at most 200 held at
            // once.
            options.DisconnectedCircuitRetentionPeriod = TimeSpan.FromHours(24);
            options.DisconnectedCircuitMaxRetained = 200;
        });

        builder.Services.AddScoped<HubConnectionService>();
        // Registered as a CircuitHandler so Blazor calls it on circuit lifecycle events.
        builder.Services.AddScoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler, DevreIzleyici>();
        builder.Services.AddScoped<RemoteSessionService>();
        builder.Services.AddScoped<KvkkOnayAkisi>();
        builder.Services.AddScoped<TercihServisi>();
        builder.Services.AddScoped<GeziGecmisi>();
        builder.Services.AddScoped<AuthStateService>();
        builder.Services.AddScoped<BildirimService>();
        builder.Services.AddScoped<LocalStorageService>();
        builder.Services.AddScoped<ServerApiClient>();
        builder.Services.AddScoped<YetkiEksikleri>();
        // Scoped services live per circuit, while singletons such as this one are shared by every
        // user.
        builder.Services.AddSingleton<LisansDurumServisi>();
        builder.Services.AddScoped<MakineAdresleri>();
        builder.Services.AddScoped<KunyeSorguAyari>();
        // The ticket and download stores are singletons so that a value issued inside a circuit
        // can be consumed by the plain HTTP endpoints below, which run in a separate scope.
        builder.Services.AddSingleton<DownloadTicketService>();
        builder.Services.AddSingleton<PanelIndirmeDeposu>();
        builder.Services.AddSingleton<KokSertifikaServisi>();
        builder.Services.AddSingleton<EkranAkisiServisi>();
        builder.Services.AddSingleton<IstemciIzService>();
        builder.Services.AddHttpContextAccessor();

        // Runs before any handler is built, because the primary handler factory calls Apply each
        // time it creates a handler.
        WebTlsPolicy.Configure(builder.Configuration);
        builder.Services.AddHttpClient("ServerApi", client =>
        {
            // Falls back to a local address when ServerApi:BaseUrl is unset.
            client.BaseAddress = new Uri(builder.Configuration["ServerApi:BaseUrl"] ?? "https://localhost:5001");
        }).AddHttpMessageHandler<YetkiMesajiHandler>()
          .ConfigurePrimaryHttpMessageHandler(() =>
          {
              // With cookie handling off, a Cookie header set on the client, as in SunucudanAktar,
              // is sent as given.
              var handler = new HttpClientHandler { UseCookies = false };
              WebTlsPolicy.Apply(handler);
              return handler;
          });
        // Registered as transient because the client factory resolves a fresh instance for each
        // handler chain it builds.
        builder.Services.AddTransient<YetkiMesajiHandler>();

        var app = builder.Build();

        // Runs first so later middleware, including HTTPS redirection, sees the forwarded scheme
        // and client address.
        app.UseForwardedHeaders(new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
        });

        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Error", createScopeForErrors: true);
        }

        // Her yanıta güvenlik başlıkları basılır.
        app.Use(async (ctx, next) =>
        {
            // Headers are set before next() so they are in place before the response starts,
            // including on redirects.
            foreach (var (baslik, deger) in MerkezKontrol.Shared.GuvenlikBasliklari.Hepsi(httpsAcik, true))
                ctx.Response.Headers[baslik] = deger;
            await next();
        });

        if (httpsYonlendirme)
        {
            app.UseHttpsRedirection();
        }

        app.UseStaticFiles();
        app.UseAntiforgery();

        // Kurulum paketi ve scripti sunucudan tek kullanımlık biletle aktarılır.
        app.MapGet("/api/proxy/install-package", (IHttpClientFactory httpFactory, DownloadTicketService biletler, string? t, string serverUrl, string? tesis) =>
            SunucudanAktar(httpFactory, biletler, t, "api/Agents/install-package", serverUrl, "application/zip", "MerkezKontrol-Agent-Kurulum.zip", tesis));
        app.MapGet("/api/proxy/install-script", (IHttpClientFactory httpFactory, DownloadTicketService biletler, string? t, string serverUrl, string? tesis) =>
            SunucudanAktar(httpFactory, biletler, t, "api/Agents/install-script", serverUrl, "text/plain; charset=utf-8", "kur-agent.ps1", tesis));

        app.MapGet("/api/panel-indir", (PanelIndirmeDeposu depo, string b) =>
        {
            // A key that Tuket does not return a record for gives 404.
            var kayit = depo.Tuket(b);
            if (kayit is null) return Results.NotFound();
            // Dosya aktarım bitince silinir (FileOptions.DeleteOnClose).
            var akisi = new FileStream(kayit.Value.Yol, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete, 64 * 1024, FileOptions.DeleteOnClose | FileOptions.SequentialScan);
            // Results.File disposes the stream after sending, and closing it deletes the file.
            return Results.File(akisi, "application/octet-stream", kayit.Value.DosyaAdi);
        });

        app.MapGet("/kok-sertifika.cer", (KokSertifikaServisi kok) =>
        {
            var bayt = kok.CerBaytlari;
            // Returns 404 when the service holds no certificate bytes.
            return bayt is null
                ? Results.NotFound()
                : Results.File(bayt, "application/pkix-cert", "Talvirio-Kok-Sertifika.cer");
        });

        // Must come before the /ekran-akisi map so requests can be upgraded there.
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(10) });
        app.Map("/ekran-akisi", async (HttpContext ctx, EkranAkisiServisi akis, string b) =>
        {
            // Both checks run before the upgrade is accepted: 400 for a non-WebSocket request, 401
            // when the key yields no channel.
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            var kanal = akis.Tuket(b);
            if (kanal is null) { ctx.Response.StatusCode = 401; return; }
            using var soket = await ctx.WebSockets.AcceptWebSocketAsync();
            // Cancellation from a client disconnect is swallowed so the stream ends quietly.
            try { await kanal.AkitAsync(soket, ctx.RequestAborted); }
            catch (OperationCanceledException) { }
        });

        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode();

        // Hands the built app to a shared startup routine labelled "Panel".
        MerkezKontrol.Server.Services.SunucuBaslatma.Calistir(app, "Panel");
    }

    /// <summary>
    /// Consumes a download ticket and then relays the upstream server's file response as a stream.
    /// The ticket's cookie string is forwarded, and upstream failure codes are passed back
    /// unchanged.
    /// </summary>
    internal static async Task<IResult> SunucudanAktar(IHttpClientFactory httpFactory, DownloadTicketService biletler, string? bilet,
        string yol, string serverUrl, string icerikTuru, string dosyaAdi, string? tesis = null)
    {
        // Bilet tüketilemediyse (yok/süresi geçmiş/daha önce kullanılmış) yetkisiz.
        var gerekliCerez = biletler.Consume(bilet);
        // Null means the ticket is rejected; an empty string means it is valid but there is no
        // cookie to forward.
        if (gerekliCerez is null) return Results.Unauthorized();
        // The factory returns a new HttpClient on every call, so the header added here does not
        // leak to other requests.
        var client = httpFactory.CreateClient("ServerApi");
        if (gerekliCerez.Length > 0) client.DefaultRequestHeaders.Add("Cookie", gerekliCerez);
        var hedef = string.IsNullOrEmpty(serverUrl) ? yol : $"{yol}?serverUrl={Uri.EscapeDataString(serverUrl)}";
        if (!string.IsNullOrWhiteSpace(tesis))
            hedef += (hedef.Contains('?') ? "&" : "?") + "tesis=" + Uri.EscapeDataString(tesis);
        // ResponseHeadersRead streams the body instead of buffering the whole file.
        var r = await client.GetAsync(hedef, HttpCompletionOption.ResponseHeadersRead);
        // A failed upstream request is returned to the caller with the same status code.
        if (!r.IsSuccessStatusCode) return Results.StatusCode((int)r.StatusCode);
        var akisi = await r.Content.ReadAsStreamAsync();
        return Results.File(akisi, icerikTuru, dosyaAdi);
    }
}
