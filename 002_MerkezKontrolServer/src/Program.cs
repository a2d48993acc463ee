/*
 * Builds the web host, brings the MySQL schema up to date and then starts the server, all inside
 * one Main that runs strictly top to bottom. A BaslangicDurumu instance carries the shared startup
 * state: the builder, the publishing settings, the httpsEnabled flag and the completed connection
 * string. Its methods are handed to the service collection as configuration delegates. The
 * certificate checks can switch httpsEnabled off, and that new value then decides whether a second
 * resolver is registered and whether HSTS and redirection are added. After Build,
 * SecretProtector.Current is set, tables and recorded migrations are applied, secrets are
 * encrypted once, roles are seeded, and finally the pipeline is assembled.
 */
using System.Net.Security;
using System.Text;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Swashbuckle.AspNetCore.SwaggerGen;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Hubs;
using MerkezKontrol.Server.Middleware;
using MerkezKontrol.Server.Security;
using MerkezKontrol.Server.Services;
using MerkezKontrol.Server.Services.Garanti;
using MerkezKontrol.Shared.Models;

public partial class Program
{
    /// <summary>
    /// Main is async only for the database work that follows Build. Everything before Build
    /// registers services and reads configuration, and the first contact with the database is
    /// ServerVersion.AutoDetect. Any exception thrown on this path ends the process before the
    /// server listens, such as the missing connection string error or a failing CREATE TABLE during
    /// schema setup.
    /// </summary>
    static async Task Main(string[] args)
    {
        // BaslangicDurumu holds the startup state shared across Main. Several of its methods are
        // passed below as delegates, including VeritabaniSecenekleri, CerezSecenekleri,
        // HubSecenekleri, CorsSecenekleri and GuvenlikBasliklari. The framework invokes them
        // later, when it builds options or handles a request, so they see pre's fields as they
        // stand at that later moment, not as they were when the delegate was handed over.
        var pre = new BaslangicDurumu();
        // Raises the thread pool's minimum worker and I/O completion thread counts to 200. A burst
        // of blocking work, such as many agent connections arriving together, can then get up to
        // 200 threads at once instead of waiting for the pool's gradual thread injection.
        ThreadPool.SetMinThreads(200, 200);
        // UTF-8 output keeps the Turkish text in the console messages below readable. The empty
        // catch lets startup carry on when the host gives no console whose encoding can be
        // changed.
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }

        // From here on, configuration from appsettings files, environment variables and
        // command-line arguments is available. Every later read of Https:*, Vmware:* and
        // ConnectionStrings goes through this builder's Configuration.
        pre.builder = WebApplication.CreateBuilder(args);

        // ── Verimlilik: varsayilan olarak yalniz uyari+ seviyelerini tut ──
        pre.SeviyeSabitle("Microsoft.EntityFrameworkCore", Microsoft.Extensions.Logging.LogLevel.Warning);
        // The SQL command category is pinned on its own, separate from its parent EF Core
        // category. At the end of Main, a logger for this same category is asked whether
        // Information is enabled, and the answer decides the "SQL gunlugu" status message.
        pre.SeviyeSabitle("Microsoft.EntityFrameworkCore.Database.Command", Microsoft.Extensions.Logging.LogLevel.Warning);
        pre.SeviyeSabitle("Microsoft.AspNetCore", Microsoft.Extensions.Logging.LogLevel.Warning);
        pre.SeviyeSabitle("Microsoft.AspNetCore.SignalR", Microsoft.Extensions.Logging.LogLevel.Warning);
        pre.SeviyeSabitle("Microsoft.AspNetCore.Http.Connections", Microsoft.Extensions.Logging.LogLevel.Warning);

        // DataProtection: anahtarlar diskte kalici, Windows'ta DPAPI (makine kapsami) ile korunur, uygulama adi sabit.
        var dataProtectionDir = Path.Combine(pre.builder.Environment.ContentRootPath, "DataProtection-Keys");
        // CreateDirectory does nothing when the folder already exists, so this call is harmless on
        // every start. Because the folder lives under the content root, the key ring survives
        // restarts as long as that folder is kept with the deployment.
        Directory.CreateDirectory(dataProtectionDir);
        // A fixed application name means that data protected by one process run, such as the auth
        // cookie, can still be unprotected after a restart or by another process using the same
        // key folder and name. Changing the name would make existing protected payloads
        // unreadable.
        pre.builder.Services.AddDataProtection()
            .PersistKeysToFileSystem(new DirectoryInfo(dataProtectionDir))
            .SetApplicationName("MerkezKontrol");
        // The second AddDataProtection call returns a builder over the same registrations, so
        // DPAPI protection is layered onto the key ring configured above rather than starting a
        // new one. With protectToLocalMachine true, the machine scope allows any account on this
        // computer to decrypt the key files, not only the account that wrote them. On other
        // operating systems this step is skipped.
        if (OperatingSystem.IsWindows()) pre.builder.Services.AddDataProtection().ProtectKeysWithDpapi(protectToLocalMachine: true);

        // ── Yayin ayari: HTTP.sys veya Kestrel ──
        pre.yayinAyari = YayinAyari.Oku(pre.builder.Configuration);
        // GetValue<bool> yields false when Https:Enabled is absent, so HTTPS is off unless
        // configured. The flag is mutable state: the certificate checks below reset it to false
        // when no certificate is found, and every later decision, up to HSTS and redirection,
        // reads the updated value.
        pre.httpsEnabled = pre.builder.Configuration.GetValue<bool>("Https:Enabled");

        // The two publishing paths are exclusive. HTTP.sys gets its certificate bound once at
        // startup and relies on a hosted renewer afterwards. Kestrel instead consults a resolver
        // each time a TLS connection is set up.
        if (pre.yayinAyari.HttpSys)
        {
            // Sertifika da HTTP.sys'e baglanir (HTTPS acik ve uygun sertifika varsa);
            // sertifika bulunamazsa sunucu HTTP ile devam eder (uyari loglanir).
            var hs = new HttpSysDurumu();
            // HttpSysDurumu carries pre and the chosen certificate into SecenekleriUygula.
            // UseHttpSys calls that method later, when the server options are built, so both
            // fields must be set before then; they are, because they are assigned here on the same
            // path.
            hs.kurulum = pre;
            var sertifikaCozucu = new ServerCertificateResolver(pre.builder.Configuration);
            // The resolver is consulted only when HTTPS is enabled. With HTTPS off,
            // httpSysSertifika stays null, and both the warning block and the binding block below
            // are skipped.
            hs.httpSysSertifika = pre.httpsEnabled ? sertifikaCozucu.Current : null;
            if (pre.httpsEnabled && hs.httpSysSertifika == null)
            {
                // The banner prints the configured Https:CertificateSubject next to
                // ServerCertificateResolver.DepoOzeti(), so the searched-for name and that summary
                // appear side by side in the console or service output.
                Console.WriteLine("=======================================================================");
                Console.WriteLine("UYARI: HTTPS acik ama uygun sertifika bulunamadi; sunucu yalnizca HTTP ile yayinda.");
                Console.WriteLine("Aranan sertifika adi (Https:CertificateSubject): " + pre.builder.Configuration["Https:CertificateSubject"]);
                Console.WriteLine(ServerCertificateResolver.DepoOzeti());
                Console.WriteLine("=======================================================================");
                // Dropping the flag here has effects later in Main. The HTTP.sys block further
                // down skips creating its second resolver, and the pipeline adds neither HSTS nor
                // HTTPS redirection, even if Https:RedirectHttpToHttps is true.
                pre.httpsEnabled = false;
            }

            // Only a found certificate leads to the binding, the two singleton registrations and
            // the hosted renewer. Without one, HTTP.sys is configured with no certificate and no
            // renewer is added.
            if (hs.httpSysSertifika != null)
            {
                // The same literal is assigned to UygulamaKimligi and passed to Bagla just below.
                // The two copies must stay identical, so a change has to be made in both places.
                HttpSysSertifikaYenileyici.UygulamaKimligi = "{C4D2E8B6-1A77-4F93-B5E0-9D3814A6C275}";
                // Bagla receives the host name and HTTPS port from YayinAyari together with the
                // certificate. It runs synchronously before the host is built, so the binding call
                // has finished before HTTP.sys is started.
                HttpSysSertifika.Bagla(pre.yayinAyari.AlanAdi, pre.yayinAyari.HttpsPort, hs.httpSysSertifika, "{C4D2E8B6-1A77-4F93-B5E0-9D3814A6C275}");
                // The resolver and the publishing settings are registered as the very instances
                // used here. This lets HttpSysSertifikaYenileyici, added next as a hosted service,
                // receive these same objects from the container rather than new copies.
                pre.builder.Services.AddSingleton(sertifikaCozucu);
                pre.builder.Services.AddSingleton(pre.yayinAyari);
                pre.builder.Services.AddHostedService<HttpSysSertifikaYenileyici>();
            }
            // UseHttpSys is reached on the HTTP.sys path whether or not a certificate was found;
            // the method group SecenekleriUygula is the options callback in both cases.
            pre.builder.WebHost.UseHttpSys(hs.SecenekleriUygula);
        }
        else if (!pre.httpsEnabled)
        {
            // HTTPS kapaliyken sunucu adreslerinde https:// varsa uyarilir ve HTTP ile devam edilir.
            var urlSources = (pre.builder.Configuration[WebHostDefaults.ServerUrlsKey] ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries);
            var httpsUrl = urlSources.Any(a => a.Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase));
            // An empty subject is passed here because this path makes no certificate lookup; the
            // Kestrel failure path below passes the configured subject instead.
            if (httpsUrl)
                ServerCertificateResolver.HttpsSizDevamEt(pre.builder,
                    "Yapilandirmada Https:Enabled = false ama servis https adresi ile baslatilmis.", "");
        }

        // HTTP.sys + HTTPS: calisma zamaninda yeniden okunan sertifika cozucusu
        ServerCertificateResolver? restCozucu = null;
        // This condition reads httpsEnabled after the possible downgrade above. It is therefore
        // true only on the HTTP.sys path when the first resolver did find a certificate at
        // startup.
        if (pre.httpsEnabled && pre.yayinAyari.HttpSys)
        {
            restCozucu = new ServerCertificateResolver(pre.builder.Configuration);
            // The second resolver is registered only when it too returns a certificate. Since it
            // is registered after the first one, it is the instance that a single
            // GetService<ServerCertificateResolver> call returns, as used by the SelfApi handler
            // further down.
            if (restCozucu.Current != null)
                pre.builder.Services.AddSingleton(restCozucu);
        }

        // On the Kestrel path with HTTPS on, a missing certificate goes through HttpsSizDevamEt
        // with the configured subject instead of the console banner used on the HTTP.sys path.
        if (pre.httpsEnabled && !pre.yayinAyari.HttpSys)
        {
            var sertifikaCozucu = new ServerCertificateResolver(pre.builder.Configuration);
            var sertifika = sertifikaCozucu.Current;
            if (sertifika == null)
            {
                ServerCertificateResolver.HttpsSizDevamEt(pre.builder, "Yapilandirmada HTTPS acik ama uygun sertifika bulunamadi.",
                    pre.builder.Configuration["Https:CertificateSubject"] ?? "");
                // As on the HTTP.sys path, resetting the flag keeps the HSTS and redirection step
                // out of the pipeline later.
                pre.httpsEnabled = false;
            }
            else
            {
                // Kestrel: sertifika her baglantida cozucuden alinir; degisim yeniden baslatma gerektirmez.
                pre.builder.Services.AddSingleton(sertifikaCozucu);
                // ConfigureHttpsDefaults applies to every HTTPS endpoint Kestrel creates, so all
                // of them share this selector. The selector ignores both the connection context
                // and the requested host name, and returns whatever certificate the resolver holds
                // at that moment.
                pre.builder.WebHost.ConfigureKestrel(kestrel =>
                    kestrel.ConfigureHttpsDefaults(https =>
                        https.ServerCertificateSelector = (_, _) => sertifikaCozucu.Current));
            }
        }

        // Bir arka plan servisinin hatası (ör. bu sistemde olmayan bir Windows özelliği) sunucuyu durdurmaz; hata loglanır.
        pre.builder.Services.Configure<HostOptions>(o => o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore);

        // Memory cache (for ad-caching in controllers)
        pre.builder.Services.AddMemoryCache();

        // Global filters with equal Order values run in the order they are added. So, for the same
        // stage, KapsamActionFiltresi runs before IslemLogActionFiltresi, and both run before
        // DemoSaltOkunurFiltresi.
        pre.builder.Services.AddControllers(options =>
        {
            options.Filters.Add<KapsamActionFiltresi>();
            options.Filters.Add<IslemLogActionFiltresi>();
            // Demo: salt-okunur filtre
            options.Filters.Add<DemoSaltOkunurFiltresi>();
        });
        // The endpoint API explorer supplies the metadata SwaggerGen turns into a document. The
        // document and its UI are only exposed by the pipeline in the Development environment.
        pre.builder.Services.AddEndpointsApiExplorer();
        pre.builder.Services.AddSwaggerGen();

        // Database
        pre.connectionString = pre.builder.Configuration.GetConnectionString("DefaultConnection");
        // A missing or whitespace-only DefaultConnection stops startup with this exception before
        // any service is built. In the environment-variable form shown in the message, the double
        // underscore stands for the ':' in ConnectionStrings:DefaultConnection.
        if (string.IsNullOrWhiteSpace(pre.connectionString))
        {
            throw new InvalidOperationException("Veritabani baglanti dizesi tanimli degil. Ortam degiskeni ile verin: ConnectionStrings__DefaultConnection=Server=localhost;Port=3306;Database=merkezkontrol;User=mkuser;Password=...;");
        }
        // ── Baglanti havuzu ayarlari: dizede yoksa varsayilanlar eklenir ──
        pre.connectionString = pre.connectionString.TrimEnd();
        // The string is first made to end with ';' so each default below can simply be appended.
        // Example: "Server=db;Database=mk" ends up as
        // "Server=db;Database=mk;MaxPoolSize=100;MinPoolSize=5;ConnectionTimeout=30;ConnectionIdleTimeout=60;".
        if (!pre.connectionString.EndsWith(";"))
            pre.connectionString += ";";
        // Each default is added only when its key name does not already occur, checked as a
        // case-insensitive substring, so an operator's own value is kept. Example:
        // "maxpoolsize=20" keeps 20 and no second MaxPoolSize is appended. The default caps the
        // connection pool at 100 open connections.
        if (!pre.connectionString.Contains("MaxPoolSize", StringComparison.OrdinalIgnoreCase))
            pre.connectionString += "MaxPoolSize=100;";
        // MinPoolSize=5 asks the connection pool to keep at least five connections once it has
        // been used.
        if (!pre.connectionString.Contains("MinPoolSize", StringComparison.OrdinalIgnoreCase))
            pre.connectionString += "MinPoolSize=5;";
        // ConnectionTimeout is given in seconds: an attempt to open a connection gives up after 30
        // seconds.
        if (!pre.connectionString.Contains("ConnectionTimeout", StringComparison.OrdinalIgnoreCase))
            pre.connectionString += "ConnectionTimeout=30;";
        // ConnectionIdleTimeout is in seconds as well: a pooled connection left idle for more than
        // 60 seconds becomes eligible to be closed.
        if (!pre.connectionString.Contains("ConnectionIdleTimeout", StringComparison.OrdinalIgnoreCase))
            pre.connectionString += "ConnectionIdleTimeout=60;";

        // AutoDetect sonucu bir kez alinir
        pre.serverVersion = ServerVersion.AutoDetect(pre.connectionString);

        // AddDbContextPool reuses context instances. Up to 128 are retained and reset between
        // uses; when all are busy, extra contexts are created and discarded instead of pooled. The
        // same pre.VeritabaniSecenekleri delegate configures the singleton factory registered
        // next, so pooled contexts and factory-made contexts share one configuration. That
        // delegate runs after this point, once pre.serverVersion has been filled by AutoDetect.
        pre.builder.Services.AddDbContextPool<MerkezKontrolDbContext>(
            pre.VeritabaniSecenekleri,
            128);

        // IDbContextFactory: havuzdan bagimsiz DbContext ornekleri verir.
        pre.builder.Services.AddDbContextFactory<MerkezKontrolDbContext>(
            pre.VeritabaniSecenekleri,
            ServiceLifetime.Singleton);

        // Authentication (cookie)
        pre.builder.Services.AddAuthentication("Cookies").AddCookie(pre.CerezSecenekleri);

        // FallbackPolicy: bu politika, herhangi bir atribusyu bulunmayan endpoint'lere
        // uygulanir. '[AllowAnonymous]' attribute'lu endpoint'ler bu politikadan muaf.
        pre.builder.Services.AddAuthorization(options =>
        {
            // Any endpoint without its own authorization metadata now requires an authenticated
            // user. A request without a valid cookie is challenged through the Cookies scheme
            // configured by CerezSecenekleri. Endpoints carrying [Authorize] use their own
            // requirements instead. The SignalR hub mapped later falls under this policy too,
            // unless it declares its own attributes.
            options.FallbackPolicy = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser()
                .Build();
        });
        pre.builder.Services.AddRateLimiter(options =>
        {
            // 429 means Too Many Requests. The rate limiter's default rejection status is 503, so
            // the code is set here explicitly.
            options.RejectionStatusCode = 429;
            // The rejection handler writes a JSON ApiResponse<string> with the Turkish message, so
            // a client that reads ApiResponse bodies gets readable text instead of an empty 429.
            // The passed token lets the write stop if the client goes away.
            options.OnRejected = async (ctx, ct) =>
            {
                ctx.HttpContext.Response.ContentType = "application/json";
                await ctx.HttpContext.Response.WriteAsJsonAsync(new ApiResponse<string>("Cok fazla istek gonderildi. Lutfen bir dakika sonra tekrar deneyin."), ct);
            };
            // The "login" policy applies only to endpoints that opt in by this name. Each client
            // address from IstemciAdresi.Coz gets its own fixed one-minute window. The first 60
            // requests in that window pass, and because QueueLimit is 0, the 61st is rejected at
            // once with 429 rather than waiting. Counting starts again when the window elapses.
            options.AddPolicy("login", httpContext =>
                RateLimitPartition.GetFixedWindowLimiter(
                    IstemciAdresi.Coz(httpContext),
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = 60, // brute-force onlemi
                        Window = TimeSpan.FromMinutes(1),
                        QueueLimit = 0
                    }));
        });
        // HubSecenekleri sets the hub options. Adding the MessagePack protocol keeps JSON
        // available too, so each client connection chooses one of the two during its handshake.
        pre.builder.Services.AddSignalR(pre.HubSecenekleri)
            .AddMessagePackProtocol();

        // ── Agent tracking ──
        pre.builder.Services.AddSingleton<IAgentRepository, AgentRepository>();
        // AgentSessionManager and the IAgentRepository implementation are singletons. One instance
        // of each is shared by every controller, hub call and background service for the life of
        // the process.
        pre.builder.Services.AddSingleton<AgentSessionManager>();
        pre.builder.Services.AddScoped<DemoSaltOkunurFiltresi>();

        // Uzaktan ajan kaldirma
        pre.builder.Services.AddSingleton<AjanKaldirmaServisi>();
        // AjanKaldirmaServisi and AjanKaldirmaIzleyici are different types. The service can be
        // injected as a singleton. The hosted watcher is created by AddHostedService and is
        // reachable only as an IHostedService, not under its own type.
        pre.builder.Services.AddHostedService<AjanKaldirmaIzleyici>();

        // ── Services in Services/ folder (AD, LDAP, etc.) ──
        pre.builder.Services.AddSingleton<MerkezKontrol.Server.Services.KapsamServisi>();
        pre.builder.Services.AddSingleton<KvkkOnayServisi>();
        // Scoped registrations such as TesisAtamaServisi and AgHaritaServisi get one instance per
        // request or per explicitly created scope. Singletons and hosted services cannot take them
        // in their constructors and must open a scope first. The container's scope validation,
        // switched on in the Development environment, rejects a singleton that asks for them
        // directly.
        pre.builder.Services.AddScoped<TesisAtamaServisi>();
        pre.builder.Services.AddScoped<AgHaritaServisi>();
        // IHttpContextAccessor lets singletons reach the current request. Outside a request, for
        // example inside a hosted service's loop, its HttpContext is null.
        pre.builder.Services.AddHttpContextAccessor();
        pre.builder.Services.AddSingleton<IslemLogServisi>();
        pre.builder.Services.AddSingleton<ParolaPolitikaServisi>();
        pre.builder.Services.AddSingleton<AdHesapDurumServisi>();
        pre.builder.Services.AddSingleton<HesapDurumServisi>();
        // This is the singleton-plus-forward pattern. HesapDurumServisi is registered once as a
        // singleton, and the hosted-service entry resolves that same instance, so its background
        // loop and every class injecting HesapDurumServisi share one object. Registering it with
        // AddHostedService<HesapDurumServisi>() alone would build a second, separate instance that
        // nothing else could reach. The pattern repeats for many services below.
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<HesapDurumServisi>());
        pre.builder.Services.AddSingleton<TesisBildirimServisi>();
        pre.builder.Services.AddSingleton<TurkceHataHubFiltresi>();
        pre.builder.Services.AddSingleton<KapsamHubFiltresi>();
        pre.builder.Services.AddSingleton<IslemLogHubFiltresi>();
        pre.builder.Services.AddScoped<IslemLogActionFiltresi>();
        pre.builder.Services.AddScoped<IActiveDirectoryService, ActiveDirectoryService>();
        pre.builder.Services.AddScoped<IAgentDeploymentService, AgentDeploymentService>();

        pre.builder.Services.AddScoped<IAdComputerDiscoveryService, AdComputerDiscoveryService>();
        // The scanners are singletons behind interfaces, while AdComputerDiscoveryService just
        // above is scoped. A singleton needing AD discovery therefore has to create a scope to get
        // one.
        pre.builder.Services.AddSingleton<INetworkScanService, NetworkScanService>();
        pre.builder.Services.AddSingleton<ISnmpScanService, SnmpScanService>();
        pre.builder.Services.AddSingleton<IPrinterScanService, PrinterScanService>();
        // BackgroundScanService and SshScanService are registered only as singletons here, with no
        // hosted-service entry of their own.
        pre.builder.Services.AddSingleton<BackgroundScanService>();
        pre.builder.Services.AddSingleton<SshScanService>();

        // Background deployment
        pre.builder.Services.AddSingleton<BackgroundDeploymentService>();
        // Forwarded like HesapDurumServisi: callers that inject BackgroundDeploymentService work
        // with the same instance whose background loop the host starts.
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<BackgroundDeploymentService>());

        // Periodic scans as a hosted service
        pre.builder.Services.AddHostedService<PeriodicScanHostedService>();

        // AD user sync
        pre.builder.Services.AddSingleton<AdUserSyncService>();
        // Hosted services are started in registration order. AdUserSyncService therefore starts
        // after BackgroundDeploymentService and PeriodicScanHostedService, and before the services
        // registered after it.
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<AdUserSyncService>());

        pre.builder.Services.AddSingleton<EmailService>();

        // Event notification service
        pre.builder.Services.AddSingleton<EventNotificationService>();

        // Agent command queue
        pre.builder.Services.AddSingleton<AjanKomutServisi>();
        pre.builder.Services.AddSingleton<AlertCheckService>();

        // Scheduled task service
        pre.builder.Services.AddHostedService<ScheduledTaskService>();

        // Mesaj plani — zamanlanmis mesajlar
        pre.builder.Services.AddHostedService<MessageScheduleService>();

        // Internet access policy (singleton so agent poll sees updates instantly)
        pre.builder.Services.AddSingleton<WebFilterPolicyService>();

        // Auto shutdown service
        pre.builder.Services.AddSingleton<AutoShutdownService>();
        // AutoShutdownService is forwarded, so the instance injected elsewhere is the one running
        // in the background.
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<AutoShutdownService>());

        // VMware taramasi
        pre.builder.Services.AddScoped<VmwareScanService>();
        // SertifikaDogrula is static and is set before Build, so it holds for every
        // VmwareScanService instance, including those created in scopes by
        // VmwareScheduledScanService. GetValue<bool> yields false when Vmware:ValidateCertificate
        // is missing.
        VmwareScanService.SertifikaDogrula = pre.builder.Configuration.GetValue<bool>("Vmware:ValidateCertificate");
        pre.builder.Services.AddHostedService<VmwareScheduledScanService>();

        // Password expiry notification
        pre.builder.Services.AddHostedService<PasswordExpiryNotificationService>();

        // Tesis raporlari
        pre.builder.Services.AddHostedService<TesisRaporServisi>();

        // Ajan otomatik guncelleme
        pre.builder.Services.AddHostedService<AutoUpdateHostedService>();

        // Log retention cleanup
        pre.builder.Services.AddSingleton<LogRetentionService>();
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<LogRetentionService>());

        // Syslog iletimi
        pre.builder.Services.AddSingleton<SyslogServisi>();
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<SyslogServisi>());

        // Master key (DataProtection) backup
        pre.builder.Services.AddSingleton<AnahtarYedekService>();
        // AnahtarYedekService is forwarded in the same way, so the hosted loop and any injected
        // use share one instance.
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<AnahtarYedekService>());

        // Veritabani yedegi
        pre.builder.Services.AddSingleton<VeritabaniYedekService>();
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<VeritabaniYedekService>());

        // Printer toner level warning
        pre.builder.Services.AddSingleton<TonerUyariServisi>();
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<TonerUyariServisi>());

        pre.builder.Services.AddSingleton<SmsServisi>();
        pre.builder.Services.AddSingleton<NobetServisi>();
        pre.builder.Services.AddSingleton<IkiAdimliServisi>();
        // SSL sertifika uyarisi
        pre.builder.Services.AddHostedService<SertifikaUyariServisi>();

        // Server self-health + warning
        pre.builder.Services.AddSingleton<SunucuSaglikServisi>();
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<SunucuSaglikServisi>());

        pre.builder.Services.AddSingleton<OturumKaydiServisi>();

        pre.builder.Services.AddSingleton<UsbPolitikaServisi>();
        pre.builder.Services.AddSingleton<UygulamaEngelServisi>();
        pre.builder.Services.AddSingleton<MasaustuPolitikaServisi>();
        pre.builder.Services.AddScoped<HazirlikServisi>();

        // Mail kuyrugu
        pre.builder.Services.AddSingleton<MailKuyrukServisi>();
        // Forwarded like the others: code injecting MailKuyrukServisi and the hosted loop the host
        // starts are the same object.
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<MailKuyrukServisi>());
        // Yazilim envanter degisimleri
        pre.builder.Services.AddSingleton<YazilimDegisiklikServisi>();
        pre.builder.Services.AddSingleton<CevrimdisiUyariServisi>();
        // Kritik izleme
        pre.builder.Services.AddSingleton<KritikIzlemeServisi>();
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<KritikIzlemeServisi>());

        pre.builder.Services.AddSingleton<AgYedekServisi>();
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<AgYedekServisi>());
        // The hosted entry for CevrimdisiUyariServisi comes after AgYedekServisi's, even though
        // its singleton was registered earlier. Its start therefore follows AgYedekServisi's,
        // because hosted start order follows the AddHostedService calls, not the singleton
        // registrations.
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<CevrimdisiUyariServisi>());
        // Talep SLA kontrolu
        pre.builder.Services.AddSingleton<TalepSlaServisi>();
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<TalepSlaServisi>());
        // Yedek tatbikati
        pre.builder.Services.AddSingleton<YedekTatbikatServisi>();
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<YedekTatbikatServisi>());
        // Uzak yazilim kaldirma
        pre.builder.Services.AddSingleton<YazilimKaldirmaServisi>();
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<YazilimKaldirmaServisi>());
        // Talep merkezi: e-posta kanali
        pre.builder.Services.AddSingleton<TalepPostaServisi>();
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<TalepPostaServisi>());
        // SNMP trap alicisi
        pre.builder.Services.AddHostedService<SnmpTrapServisi>();
        // Yonetim raporu
        pre.builder.Services.AddSingleton<YonetimRaporuServisi>();
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<YonetimRaporuServisi>());
        // Yetkisiz DHCP izleme
        pre.builder.Services.AddSingleton<RogueDhcpMonitorService>();
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<RogueDhcpMonitorService>());
        // DagitimTakipServisi and MisafirSuresiServisi are added only as hosted services, so the
        // container cannot hand them out under their own types.
        pre.builder.Services.AddHostedService<DagitimTakipServisi>();
        pre.builder.Services.AddHostedService<MisafirSuresiServisi>();
        // Uzak Masaustu Misafir Modu
        pre.builder.Services.AddSingleton<MisafirServisi>();
        // Garanti sorgulama (Dell)
        pre.builder.Services.AddSingleton<MerkezKontrol.Server.Services.Garanti.IGarantiSaglayici,
            MerkezKontrol.Server.Services.Garanti.DellGarantiSaglayici>();
        // The Dell provider is the registered IGarantiSaglayici. Another registration added after
        // it would win when a single IGarantiSaglayici is requested, while
        // IEnumerable<IGarantiSaglayici> would return both.
        pre.builder.Services.AddSingleton<MerkezKontrol.Server.Services.Garanti.GarantiSorguServisi>();
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<MerkezKontrol.Server.Services.Garanti.GarantiSorguServisi>());
        // The validation callback passes a certificate with no policy errors. Otherwise, it
        // compares the presented certificate's hash with the hash of the resolver's current
        // certificate, ignoring case. Example: calling the server by localhost while its
        // certificate carries the public name yields a name-mismatch error, but the hashes match,
        // so the call proceeds. With no resolver registered, or with a resolver holding no
        // certificate, only error-free certificates pass.
        pre.builder.Services.AddHttpClient("SelfApi").ConfigurePrimaryHttpMessageHandler(sp =>
        {
            // Sunucunun kendi sertifikasi (ad uyusmasa da) kabul edilir; digerleri normal dogrulanir.
            var kendiCozucu = sp.GetService<ServerCertificateResolver>();
            return new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, sunulan, _, hatalar) =>
                    hatalar == SslPolicyErrors.None
                    || (sunulan != null && kendiCozucu?.Current is { } kendi
                        && string.Equals(sunulan.GetCertHashString(), kendi.GetCertHashString(), StringComparison.OrdinalIgnoreCase))
            };
        });
        // The factory pools and shares handlers across client instances. Turning cookies off keeps
        // one WebDAV call's cookies from being sent on unrelated later calls through the same
        // handler.
        pre.builder.Services.AddHttpClient("webdav").ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            UseCookies = false,
        });
        // This client also disables cookies, and its callback returns true for every server
        // certificate, whatever errors it has.
        pre.builder.Services.AddHttpClient("webdav-guvensiz").ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            UseCookies = false,
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true
        });
        pre.builder.Services.AddSingleton<WebDavIstemci>();

        // The SecretProtector singleton is also exposed through the static SecretProtector.Current
        // right after Build, so code outside the container reaches the same instance.
        pre.builder.Services.AddSingleton<SecretProtector>();

        pre.builder.Services.AddScoped<PermissionService>();

        // License calls give up after 15 seconds; LisansDogrulamaServisi is added only as a hosted
        // service.
        pre.builder.Services.AddHttpClient("lisans", c => c.Timeout = TimeSpan.FromSeconds(15));
        pre.builder.Services.AddSingleton<MerkezKontrol.Server.Services.LisansServisi>();
        pre.builder.Services.AddHostedService<LisansDogrulamaServisi>();

        // Surum denetimi ve guncelleme indirme
        pre.builder.Services.AddHttpClient("surum", c => c.Timeout = TimeSpan.FromSeconds(20));
        pre.builder.Services.AddSingleton<MerkezKontrol.Server.Services.SurumDenetimServisi>();
        // SurumDenetimServisi is forwarded; its "surum" client allows 20 seconds per request.
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<MerkezKontrol.Server.Services.SurumDenetimServisi>());
        // Update downloads get 30 minutes per request; the 20-second limit of the "surum" client
        // would cut large files short.
        pre.builder.Services.AddHttpClient("guncelleme-indir", c => c.Timeout = TimeSpan.FromMinutes(30));
        pre.builder.Services.AddSingleton<MerkezKontrol.Server.Services.GuncellemeIndirmeServisi>();
        // The patch catalog client gets the same 30-minute limit as the update downloader.
        pre.builder.Services.AddHttpClient("yama-katalog", c => c.Timeout = TimeSpan.FromMinutes(30));
        pre.builder.Services.AddSingleton<MerkezKontrol.Server.Services.WingetDizinServisi>();
        // Yama katalogu
        pre.builder.Services.AddSingleton<MerkezKontrol.Server.Services.YamaKatalogServisi>();
        pre.builder.Services.AddHostedService(sp => sp.GetRequiredService<MerkezKontrol.Server.Services.YamaKatalogServisi>());
        // CorsSecenekleri registers the CORS policies. The pipeline later asks for "BlazorClient"
        // by name, so a policy with that exact name has to be defined here.
        pre.builder.Services.AddCors(pre.CorsSecenekleri);

        // Build freezes the service collection, so every registration has to happen before this
        // point.
        var app = pre.builder.Build();

        // The static Current must be set before the secret encryption pass below, which calls
        // SecretProtector.Current.Protect.
        SecretProtector.Current = app.Services.GetRequiredService<SecretProtector>();

        // Initialize database tables automatically
        using (var scope = app.Services.CreateScope())
        {
            // One pooled context from this scope serves all startup schema work. It returns to the
            // pool when the using block ends.
            var db = scope.ServiceProvider.GetRequiredService<MerkezKontrolDbContext>();
            // EnsureCreatedAsync builds the schema from the EF model only when it has to create
            // the database or its tables, and returns true in that case. On a database that
            // already has tables it changes nothing and returns false. The result, kept in
            // created, later decides whether pending migrations are executed or only recorded.
            var created = await db.Database.EnsureCreatedAsync();
            // migration_id is the primary key, so each id can be stored only once, and an INSERT
            // IGNORE of a known id does nothing. applied_at defaults to the insert time with
            // microsecond precision.
            await db.Database.ExecuteSqlRawAsync(@"
        CREATE TABLE IF NOT EXISTS `__schema_migrations` (
            `migration_id` VARCHAR(128) NOT NULL PRIMARY KEY,
            `applied_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
        ) CHARACTER SET utf8mb4");
            {
            // These CREATE TABLE IF NOT EXISTS statements run on every start and are never
            // recorded. On an existing database they only create tables that are missing, with the
            // column set written here. Example: if switch_port_mappings is missing, it is created
            // here already holding vlan_name, and migration 002 then meets the duplicate-column
            // path and is recorded as applied.
            var manualTableMigrations = new Dictionary<string, string>
            {
                ["app_settings"] = @"
                CREATE TABLE IF NOT EXISTS `app_settings` (
                    `setting_key` VARCHAR(64) NOT NULL PRIMARY KEY,
                    `setting_value` VARCHAR(512) NOT NULL DEFAULT '',
                    `updated_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
                ) CHARACTER SET utf8mb4;",
                ["discovered_computers"] = @"
                CREATE TABLE IF NOT EXISTS `discovered_computers` (
                    `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `name` VARCHAR(128) NOT NULL DEFAULT '',
                    `dns_host_name` VARCHAR(256) NOT NULL DEFAULT '',
                    `domain` VARCHAR(128) NOT NULL DEFAULT '',
                    `ip_address` VARCHAR(45) NOT NULL DEFAULT '',
                    `mac_address` VARCHAR(20) NOT NULL DEFAULT '',
                    `operating_system` VARCHAR(256) NOT NULL DEFAULT '',
                    `ou_path` VARCHAR(512) NOT NULL DEFAULT '',
                    `distinguished_name` VARCHAR(1024) NOT NULL DEFAULT '',
                    `is_enabled` TINYINT(1) NOT NULL DEFAULT 1,
                    `has_agent` TINYINT(1) NOT NULL DEFAULT 0,
                    `agent_id` VARCHAR(64) NULL,
                    `source_type` VARCHAR(16) NOT NULL DEFAULT 'AD',
                    `first_discovered` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    `last_seen_in_directory` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    `last_logon` DATETIME(6) NULL,
                    `created_in_ad` DATETIME(6) NULL,
                    UNIQUE INDEX `IX_discovered_computers_Name_Domain` (`name`, `domain`)
                ) CHARACTER SET utf8mb4;",
                ["hardware_inventory"] = @"
                CREATE TABLE IF NOT EXISTS `hardware_inventory` (
                    `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                    `inventory_json` LONGTEXT NOT NULL,
                    `collected_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    `updated_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    UNIQUE INDEX `IX_hardware_inventory_AgentId` (`agent_id`)
                ) CHARACTER SET utf8mb4;",
                ["network_devices"] = @"
                CREATE TABLE IF NOT EXISTS `network_devices` (
                    `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `name` VARCHAR(128) NOT NULL DEFAULT '',
                    `ip_address` VARCHAR(45) NOT NULL DEFAULT '',
                    `mac_address` VARCHAR(20) NOT NULL DEFAULT '',
                    `device_type` VARCHAR(64) NOT NULL DEFAULT '',
                    `manufacturer` VARCHAR(128) NOT NULL DEFAULT '',
                    `model` VARCHAR(128) NOT NULL DEFAULT '',
                    `location` VARCHAR(256) NOT NULL DEFAULT '',
                    `port_count` INT NOT NULL DEFAULT 0,
                    `firmware_version` VARCHAR(128) NOT NULL DEFAULT '',
                    `is_managed` TINYINT(1) NOT NULL DEFAULT 0,
                    `is_online` TINYINT(1) NOT NULL DEFAULT 0,
                    `first_discovered` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    `last_seen` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    `snmp_community` VARCHAR(64) NOT NULL DEFAULT 'public',
                    UNIQUE INDEX `IX_network_devices_IpAddress` (`ip_address`)
                ) CHARACTER SET utf8mb4;",
                ["switch_port_mappings"] = @"
                CREATE TABLE IF NOT EXISTS `switch_port_mappings` (
                    `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `switch_ip` VARCHAR(45) NOT NULL DEFAULT '',
                    `switch_name` VARCHAR(128) NOT NULL DEFAULT '',
                    `port_index` INT NOT NULL DEFAULT 0,
                    `port_name` VARCHAR(64) NOT NULL DEFAULT '',
                    `mac_address` VARCHAR(20) NOT NULL DEFAULT '',
                    `connected_device` VARCHAR(128) NOT NULL DEFAULT '',
                    `connected_ip` VARCHAR(45) NOT NULL DEFAULT '',
                    `vlan_id` INT NOT NULL DEFAULT 0,
                    `vlan_name` VARCHAR(64) NOT NULL DEFAULT '',
                    `port_status` VARCHAR(16) NOT NULL DEFAULT '',
                    `port_speed` VARCHAR(16) NOT NULL DEFAULT '',
                    `last_scan` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    UNIQUE INDEX `IX_switch_port_SwitchPort` (`switch_ip`, `port_index`, `mac_address`)
                ) CHARACTER SET utf8mb4;",
                ["printers"] = @"
                CREATE TABLE IF NOT EXISTS `printers` (
                    `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `name` VARCHAR(128) NOT NULL DEFAULT '',
                    `ip_address` VARCHAR(45) NOT NULL DEFAULT '',
                    `mac_address` VARCHAR(20) NOT NULL DEFAULT '',
                    `manufacturer` VARCHAR(128) NOT NULL DEFAULT '',
                    `model` VARCHAR(128) NOT NULL DEFAULT '',
                    `serial_number` VARCHAR(128) NOT NULL DEFAULT '',
                    `total_pages` BIGINT NOT NULL DEFAULT 0,
                    `status` VARCHAR(64) NOT NULL DEFAULT '',
                    `toner_info_json` TEXT NOT NULL,
                    `location` VARCHAR(256) NOT NULL DEFAULT '',
                    `firmware_version` VARCHAR(128) NOT NULL DEFAULT '',
                    `sys_object_id` VARCHAR(256) NOT NULL DEFAULT '',
                    `connected_switch_ip` VARCHAR(45) NOT NULL DEFAULT '',
                    `connected_switch_port` VARCHAR(64) NOT NULL DEFAULT '',
                    `connected_switch_name` VARCHAR(64) NOT NULL DEFAULT '',
                    `is_online` TINYINT(1) NOT NULL DEFAULT 0,
                    `first_discovered` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    `last_seen` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    UNIQUE INDEX `IX_printers_IpAddress` (`ip_address`)
                ) CHARACTER SET utf8mb4;",
                ["device_groups"] = @"
                CREATE TABLE IF NOT EXISTS `device_groups` (
                    `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `name` VARCHAR(128) NOT NULL DEFAULT '',
                    `description` VARCHAR(512) NOT NULL DEFAULT '',
                    `group_type` VARCHAR(32) NOT NULL DEFAULT 'Default',
                    `requires_consent` TINYINT(1) NOT NULL DEFAULT 0,
                    `icon_color` VARCHAR(64) NOT NULL DEFAULT '#3b82f6',
                    `is_active` TINYINT(1) NOT NULL DEFAULT 1,
                    `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    UNIQUE INDEX `IX_device_groups_Name` (`name`)
                ) CHARACTER SET utf8mb4;",
                ["device_group_members"] = @"
                CREATE TABLE IF NOT EXISTS `device_group_members` (
                    `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `group_id` INT NOT NULL,
                    `device_identifier` VARCHAR(64) NOT NULL DEFAULT '',
                    `device_type` VARCHAR(32) NOT NULL DEFAULT 'Computer',
                    `consent_given` TINYINT(1) NOT NULL DEFAULT 0,
                    `consent_given_by` VARCHAR(128) NOT NULL DEFAULT '',
                    `consent_date` DATETIME(6) NULL,
                    `added_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    INDEX `IX_device_group_members_GroupId` (`group_id`),
                    UNIQUE INDEX `IX_device_group_members_Unique` (`group_id`, `device_identifier`)
                ) CHARACTER SET utf8mb4;",
                ["software_packages"] = @"
                CREATE TABLE IF NOT EXISTS `software_packages` (
                    `id` INT AUTO_INCREMENT PRIMARY KEY,
                    `name` VARCHAR(256) NOT NULL DEFAULT '',
                    `version` VARCHAR(64) NOT NULL DEFAULT '',
                    `description` VARCHAR(512) NOT NULL DEFAULT '',
                    `category` VARCHAR(64) NOT NULL DEFAULT 'Genel',
                    `file_name` VARCHAR(512) NOT NULL DEFAULT '',
                    `file_size` BIGINT NOT NULL DEFAULT 0,
                    `network_path` VARCHAR(1024) NOT NULL DEFAULT '',
                    `silent_install_args` VARCHAR(1024) NOT NULL DEFAULT '/S',
                    `installer_type` VARCHAR(16) NOT NULL DEFAULT 'EXE',
                    `is_self_service` TINYINT(1) NOT NULL DEFAULT 1,
                    `requires_restart` TINYINT(1) NOT NULL DEFAULT 0,
                    `is_active` TINYINT(1) NOT NULL DEFAULT 1,
                    `uploaded_by` VARCHAR(128) NOT NULL DEFAULT 'IT Admin',
                    `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["software_deployments"] = @"
                CREATE TABLE IF NOT EXISTS `software_deployments` (
                    `id` INT AUTO_INCREMENT PRIMARY KEY,
                    `package_id` INT NOT NULL,
                    `agent_id` VARCHAR(128) NOT NULL DEFAULT '',
                    `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                    `status` VARCHAR(32) NOT NULL DEFAULT 'Pending',
                    `result_message` VARCHAR(1024) NOT NULL DEFAULT '',
                    `progress` INT NOT NULL DEFAULT 0,
                    `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    `completed_at` DATETIME(6) NULL
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["deployment_tasks"] = @"
                CREATE TABLE IF NOT EXISTS `deployment_tasks` (
                    `id` INT AUTO_INCREMENT PRIMARY KEY,
                    `name` VARCHAR(256) NOT NULL DEFAULT '',
                    `package_id` INT NOT NULL,
                    `deploy_mode` VARCHAR(16) NOT NULL DEFAULT 'Immediate',
                    `status` VARCHAR(16) NOT NULL DEFAULT 'Active',
                    `total_targets` INT NOT NULL DEFAULT 0,
                    `completed_count` INT NOT NULL DEFAULT 0,
                    `failed_count` INT NOT NULL DEFAULT 0,
                    `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    `completed_at` DATETIME(6) NULL,
                    `created_by` VARCHAR(128) NOT NULL DEFAULT 'IT Admin',
                    INDEX `IX_deployment_tasks_Status` (`status`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["pending_agent_updates"] = @"
                CREATE TABLE IF NOT EXISTS `pending_agent_updates` (
                    `id` INT AUTO_INCREMENT PRIMARY KEY,
                    `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                    `download_url` VARCHAR(512) NOT NULL DEFAULT '',
                    `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    `is_delivered` TINYINT(1) NOT NULL DEFAULT 0,
                    `delivered_at` DATETIME(6) NULL,
                    INDEX `IX_pending_agent_updates_AgentId_IsDelivered` (`agent_id`, `is_delivered`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["ip_groups"] = @"
                CREATE TABLE IF NOT EXISTS `ip_groups` (
                    `id` INT AUTO_INCREMENT PRIMARY KEY,
                    `name` VARCHAR(128) NOT NULL DEFAULT '',
                    `subnets` VARCHAR(1024) NOT NULL DEFAULT '',
                    `description` VARCHAR(512) NOT NULL DEFAULT '',
                    `color` VARCHAR(32) NOT NULL DEFAULT '#3b82f6',
                    `is_active` TINYINT(1) NOT NULL DEFAULT 1,
                    `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    UNIQUE INDEX `IX_ip_groups_Name` (`name`),
                    INDEX `IX_ip_groups_IsActive` (`is_active`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4"
            };

            // Each statement runs on its own with no try/catch around it, so a failing CREATE ends
            // startup with that exception.
            foreach (var (name, sql) in manualTableMigrations)
            {
                await db.Database.ExecuteSqlRawAsync(sql);
            }

            // CREATE TABLE IF NOT EXISTS on a table that already exists does nothing, so repeating
            // this statement leaves the tracking table as it is.
            await db.Database.ExecuteSqlRawAsync(@"
            CREATE TABLE IF NOT EXISTS `__schema_migrations` (
                `migration_id` VARCHAR(128) NOT NULL PRIMARY KEY,
                `applied_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
            ) CHARACTER SET utf8mb4");

            // Each key is recorded in __schema_migrations once its SQL succeeds or its error is
            // accepted. A new key therefore runs once on every existing database. Editing the SQL
            // of an already recorded key changes nothing there, and renaming a key makes it run
            // again. Some entries guard themselves with INFORMATION_SCHEMA checks and PREPARE, so
            // they do nothing when the column or table they target is absent.
            var pendingMigrations = new Dictionary<string, string>
            {
                ["002_switch_port_mappings_vlan_name"] =
                    "ALTER TABLE `switch_port_mappings` ADD COLUMN `vlan_name` VARCHAR(64) NOT NULL DEFAULT '' AFTER `vlan_id`",
                ["003_printers_location"] =
                    "ALTER TABLE `printers` ADD COLUMN `location` VARCHAR(256) NOT NULL DEFAULT '' AFTER `toner_info_json`",
                ["004_printers_sys_object_id"] =
                    "ALTER TABLE `printers` ADD COLUMN `sys_object_id` VARCHAR(256) NOT NULL DEFAULT '' AFTER `firmware_version`",
                ["005_printers_toner_to_text"] =
                    "ALTER TABLE `printers` MODIFY COLUMN `toner_info_json` TEXT NOT NULL",
                ["006_software_packages_network_path"] =
                    "ALTER TABLE `software_packages` ADD COLUMN `network_path` VARCHAR(1024) NOT NULL DEFAULT '' AFTER `file_size`",
                ["007_agents_kunye_no"] =
                    "ALTER TABLE `agents` ADD COLUMN `kunye_no` VARCHAR(20) NULL AFTER `is_active`",
                ["008_software_packages_detection_type"] =
                    "ALTER TABLE `software_packages` ADD COLUMN `detection_type` VARCHAR(16) NOT NULL DEFAULT 'Name' AFTER `network_path`",
                ["009_software_packages_detection_value"] =
                    "ALTER TABLE `software_packages` ADD COLUMN `detection_value` VARCHAR(512) NOT NULL DEFAULT '' AFTER `detection_type`",
                ["010_software_packages_detection_version"] =
                    "ALTER TABLE `software_packages` ADD COLUMN `detection_version` VARCHAR(64) NOT NULL DEFAULT '' AFTER `detection_value`",
                ["011_software_packages_drop_match_name"] = @"
                SET @col_exists = (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'software_packages' AND COLUMN_NAME = 'match_name');
                SET @sql = IF(@col_exists > 0, 'ALTER TABLE `software_packages` DROP COLUMN `match_name`', 'SELECT 1');
                PREPARE stmt FROM @sql; EXECUTE stmt; DEALLOCATE PREPARE stmt",
                ["012_software_deployments_task_id"] =
                    "ALTER TABLE `software_deployments` ADD COLUMN `task_id` INT NULL AFTER `completed_at`",
                ["013_admin_messages"] = @"CREATE TABLE IF NOT EXISTS `admin_messages` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `sender` VARCHAR(64) NOT NULL DEFAULT 'Admin',
                `title` VARCHAR(128) NOT NULL DEFAULT '',
                `body` TEXT NOT NULL,
                `priority` VARCHAR(16) NOT NULL DEFAULT 'info',
                `sent_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
            ) CHARACTER SET utf8mb4",
                ["014_admin_message_recipients"] = @"CREATE TABLE IF NOT EXISTS `admin_message_recipients` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `message_id` INT NOT NULL,
                `agent_id` VARCHAR(128) NOT NULL DEFAULT '',
                `machine_name` VARCHAR(256) NOT NULL DEFAULT '',
                `delivered_at` DATETIME(6) NULL,
                `read_at` DATETIME(6) NULL,
                INDEX `ix_message_id` (`message_id`),
                INDEX `ix_agent_id` (`agent_id`),
                INDEX `ix_read_at` (`read_at`)
            ) CHARACTER SET utf8mb4",
                ["015_app_users"] = @"CREATE TABLE IF NOT EXISTS `app_users` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `username` VARCHAR(64) NOT NULL DEFAULT '',
                `display_name` VARCHAR(128) NOT NULL DEFAULT '',
                `email` VARCHAR(256) NOT NULL DEFAULT '',
                `password_hash` VARCHAR(256) NULL,
                `is_ad_user` TINYINT(1) NOT NULL DEFAULT 1,
                `is_active` TINYINT(1) NOT NULL DEFAULT 1,
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `last_login_at` DATETIME(6) NULL,
                UNIQUE INDEX `IX_app_users_Username` (`username`),
                INDEX `IX_app_users_IsActive` (`is_active`)
            ) CHARACTER SET utf8mb4",
                ["016_app_roles"] = @"CREATE TABLE IF NOT EXISTS `app_roles` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `name` VARCHAR(64) NOT NULL DEFAULT '',
                `description` VARCHAR(256) NOT NULL DEFAULT '',
                `is_system` TINYINT(1) NOT NULL DEFAULT 0,
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                UNIQUE INDEX `IX_app_roles_Name` (`name`)
            ) CHARACTER SET utf8mb4",
                ["017_app_user_roles"] = @"CREATE TABLE IF NOT EXISTS `app_user_roles` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `user_id` INT NOT NULL,
                `role_id` INT NOT NULL,
                `assigned_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                UNIQUE INDEX `IX_app_user_roles_UserId_RoleId` (`user_id`, `role_id`),
                CONSTRAINT `FK_app_user_roles_UserId` FOREIGN KEY (`user_id`) REFERENCES `app_users` (`id`),
                CONSTRAINT `FK_app_user_roles_RoleId` FOREIGN KEY (`role_id`) REFERENCES `app_roles` (`id`)
            ) CHARACTER SET utf8mb4",
                ["018_app_role_permissions"] = @"CREATE TABLE IF NOT EXISTS `app_role_permissions` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `role_id` INT NOT NULL,
                `permission` VARCHAR(64) NOT NULL DEFAULT '',
                UNIQUE INDEX `IX_app_role_permissions_RoleId_Permission` (`role_id`, `permission`),
                CONSTRAINT `FK_app_role_permissions_RoleId` FOREIGN KEY (`role_id`) REFERENCES `app_roles` (`id`)
            ) CHARACTER SET utf8mb4",
                ["019_device_sys_fields"] = @"
                ALTER TABLE `network_devices` ADD COLUMN `sys_object_id` VARCHAR(64) NOT NULL DEFAULT '' AFTER `firmware_version`;
                ALTER TABLE `network_devices` ADD COLUMN `sys_uptime` BIGINT NOT NULL DEFAULT 0 AFTER `sys_object_id`;
                ALTER TABLE `network_devices` ADD COLUMN `sys_contact` VARCHAR(256) NOT NULL DEFAULT '' AFTER `sys_uptime`",
                ["020_port_traffic_fields"] = @"
                ALTER TABLE `switch_port_mappings` ADD COLUMN `admin_status` VARCHAR(16) NOT NULL DEFAULT '' AFTER `port_speed`;
                ALTER TABLE `switch_port_mappings` ADD COLUMN `port_mac` VARCHAR(20) NOT NULL DEFAULT '' AFTER `admin_status`;
                ALTER TABLE `switch_port_mappings` ADD COLUMN `mtu` INT NOT NULL DEFAULT 0 AFTER `port_mac`;
                ALTER TABLE `switch_port_mappings` ADD COLUMN `in_octets` BIGINT NOT NULL DEFAULT 0 AFTER `mtu`;
                ALTER TABLE `switch_port_mappings` ADD COLUMN `out_octets` BIGINT NOT NULL DEFAULT 0 AFTER `in_octets`;
                ALTER TABLE `switch_port_mappings` ADD COLUMN `in_ucast_pkts` BIGINT NOT NULL DEFAULT 0 AFTER `out_octets`;
                ALTER TABLE `switch_port_mappings` ADD COLUMN `out_ucast_pkts` BIGINT NOT NULL DEFAULT 0 AFTER `in_ucast_pkts`;
                ALTER TABLE `switch_port_mappings` ADD COLUMN `in_errors` BIGINT NOT NULL DEFAULT 0 AFTER `out_ucast_pkts`;
                ALTER TABLE `switch_port_mappings` ADD COLUMN `out_errors` BIGINT NOT NULL DEFAULT 0 AFTER `in_errors`;
                ALTER TABLE `switch_port_mappings` ADD COLUMN `in_discards` BIGINT NOT NULL DEFAULT 0 AFTER `out_errors`;
                ALTER TABLE `switch_port_mappings` ADD COLUMN `out_discards` BIGINT NOT NULL DEFAULT 0 AFTER `in_discards`;
                ALTER TABLE `switch_port_mappings` ADD COLUMN `if_type_name` VARCHAR(32) NOT NULL DEFAULT '' AFTER `out_discards`;
                ALTER TABLE `switch_port_mappings` ADD COLUMN `if_last_change` BIGINT NOT NULL DEFAULT 0 AFTER `if_type_name`",
                ["021_agents_computer_description"] = "ALTER TABLE `agents` ADD COLUMN `computer_description` VARCHAR(512) NOT NULL DEFAULT '' AFTER `kunye_no`",
                ["022_remote_sessions"] = @"CREATE TABLE IF NOT EXISTS `remote_sessions` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                `admin_user` VARCHAR(128) NOT NULL DEFAULT '',
                `started_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `ended_at` DATETIME(6) NULL,
                `duration_seconds` INT NOT NULL DEFAULT 0,
                `session_type` VARCHAR(32) NOT NULL DEFAULT 'RemoteDesktop',
                INDEX `ix_remote_sessions_agent_id` (`agent_id`),
                INDEX `ix_remote_sessions_admin_user` (`admin_user`)
            ) CHARACTER SET utf8mb4",
                ["023_component_kunye"] = @"CREATE TABLE IF NOT EXISTS `component_kunye` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `component_type` VARCHAR(32) NOT NULL DEFAULT '',
                `component_identifier` VARCHAR(256) NOT NULL DEFAULT '',
                `kunye_no` VARCHAR(32) NOT NULL DEFAULT '',
                `notes` VARCHAR(256) NULL,
                `updated_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                INDEX `ix_component_kunye_agent` (`agent_id`),
                INDEX `ix_component_kunye_no` (`kunye_no`),
                UNIQUE INDEX `ux_component_kunye` (`agent_id`, `component_type`, `component_identifier`)
            ) CHARACTER SET utf8mb4",
                ["024_network_devices_kunye"] = "ALTER TABLE `network_devices` ADD COLUMN `kunye_no` VARCHAR(64) NOT NULL DEFAULT '' AFTER `snmp_community`",
                ["025_printers_kunye"] = "ALTER TABLE `printers` ADD COLUMN `kunye_no` VARCHAR(64) NOT NULL DEFAULT '' AFTER `last_seen`",
                ["026_component_kunye_reset"] = "TRUNCATE TABLE `component_kunye`",
                ["027_ip_groups_expand"] = @"
                ALTER TABLE `ip_groups`
                    ADD COLUMN `group_type` VARCHAR(32) NOT NULL DEFAULT 'mixed' AFTER `is_active`,
                    ADD COLUMN `location` VARCHAR(256) NOT NULL DEFAULT '' AFTER `group_type`,
                    ADD COLUMN `snmp_community` VARCHAR(64) NOT NULL DEFAULT 'public' AFTER `location`,
                    ADD COLUMN `scan_interval_hours` INT NOT NULL DEFAULT 24 AFTER `snmp_community`,
                    ADD COLUMN `last_scan_at` DATETIME(6) NULL AFTER `scan_interval_hours`",
                ["028_scan_credentials"] = @"
                CREATE TABLE IF NOT EXISTS `scan_credentials` (
                    `id` INT AUTO_INCREMENT PRIMARY KEY,
                    `group_id` INT NOT NULL,
                    `label` VARCHAR(128) NOT NULL DEFAULT '',
                    `username` VARCHAR(128) NOT NULL DEFAULT '',
                    `password_encrypted` VARCHAR(256) NOT NULL DEFAULT '',
                    `domain` VARCHAR(128) NOT NULL DEFAULT '',
                    `credential_type` VARCHAR(32) NOT NULL DEFAULT 'WMI',
                    `priority` INT NOT NULL DEFAULT 1,
                    `is_active` TINYINT(1) NOT NULL DEFAULT 1,
                    INDEX `IX_scan_credentials_GroupId` (`group_id`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["029_scan_credentials_v2"] = @"
                ALTER TABLE `scan_credentials`
                    ADD COLUMN `snmp_community` VARCHAR(128) NOT NULL DEFAULT '' AFTER `domain`,
                    ADD COLUMN `created_at` TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP AFTER `is_active`;
                ALTER TABLE `scan_credentials` DROP COLUMN `group_id`;
                ALTER TABLE `scan_credentials` DROP COLUMN `priority`",
                ["030_group_credentials"] = @"
                CREATE TABLE IF NOT EXISTS `group_credentials` (
                    `id` INT AUTO_INCREMENT PRIMARY KEY,
                    `group_id` INT NOT NULL,
                    `credential_id` INT NOT NULL,
                    `priority` INT NOT NULL DEFAULT 1,
                    UNIQUE INDEX `IX_group_credentials_GroupId_CredentialId` (`group_id`, `credential_id`),
                    INDEX `IX_group_credentials_CredentialId` (`credential_id`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["032b_mig_appsettings_to_ipgroups"] = @"
                INSERT INTO `ip_groups` (`name`, `subnets`, `description`, `group_type`, `is_active`, `scan_interval_hours`, `created_at`, `color`, `location`)
                SELECT s1.`setting_value`, s1.`setting_value`, CONCAT('AD Domain: ', s1.`setting_value`), 'domain', 1, 24, UTC_TIMESTAMP(), '#3b82f6', ''
                FROM `app_settings` s1
                WHERE s1.`setting_key` = 'ad_domain' AND s1.`setting_value` != ''
                AND NOT EXISTS (SELECT 1 FROM `ip_groups` WHERE `group_type` = 'domain' AND `subnets` = s1.`setting_value`)",
                ["033b_mig_appsettings_to_credentials"] = @"
                INSERT INTO `scan_credentials` (`label`, `credential_type`, `username`, `password_encrypted`, `domain`, `is_active`, `created_at`, `snmp_community`)
                SELECT CONCAT('AD - ', s1.`setting_value`), 'AD', s2.`setting_value`, COALESCE(s3.`setting_value`, ''), s1.`setting_value`, 1, UTC_TIMESTAMP(), ''
                FROM `app_settings` s1
                JOIN `app_settings` s2 ON s2.`setting_key` = 'ad_username'
                JOIN `app_settings` s3 ON s3.`setting_key` = 'ad_password'
                WHERE s1.`setting_key` = 'ad_domain' AND s1.`setting_value` != '' AND s2.`setting_value` != ''
                AND NOT EXISTS (SELECT 1 FROM `scan_credentials` WHERE `credential_type` = 'AD' AND `domain` = s1.`setting_value`)",
                ["034_mig_link_group_credentials"] = @"
                INSERT INTO `group_credentials` (`group_id`, `credential_id`, `priority`)
                SELECT g.`id`, c.`id`, 1
                FROM `ip_groups` g
                JOIN `scan_credentials` c ON c.`domain` = g.`subnets` AND c.`credential_type` = 'AD'
                WHERE g.`group_type` = 'domain'
                AND NOT EXISTS (SELECT 1 FROM `group_credentials` WHERE `group_id` = g.`id` AND `credential_id` = c.`id`)",
                ["035_mig_domainconfigs_to_ipgroups"] = @"
                SET @tbl = (SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'domain_configs');
                SET @sql = IF(@tbl > 0,
                    'INSERT INTO `ip_groups` (`name`, `subnets`, `description`, `group_type`, `is_active`, `scan_interval_hours`, `created_at`)
                     SELECT dc.`name`, dc.`name`, CONCAT(''AD Domain: '', dc.`name`), ''domain'', dc.`is_active`, 24, dc.`created_at`
                     FROM `domain_configs` dc WHERE dc.`type` != ''Workgroup''
                     AND NOT EXISTS (SELECT 1 FROM `ip_groups` WHERE `group_type` = ''domain'' AND `subnets` = dc.`name`)',
                    'SELECT 1');
                PREPARE stmt FROM @sql; EXECUTE stmt; DEALLOCATE PREPARE stmt",
                ["036_mig_domainconfigs_to_credentials"] = @"
                SET @tbl = (SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'domain_configs');
                SET @sql = IF(@tbl > 0,
                    'INSERT INTO `scan_credentials` (`label`, `credential_type`, `username`, `password_encrypted`, `domain`, `is_active`, `created_at`)
                     SELECT CONCAT(''AD - '', dc.`name`), ''AD'', dc.`username`, dc.`password_encrypted`, dc.`name`, dc.`is_active`, dc.`created_at`
                     FROM `domain_configs` dc
                     WHERE dc.`type` != ''Workgroup'' AND dc.`username` != ''''
                     AND NOT EXISTS (SELECT 1 FROM `scan_credentials` WHERE `credential_type` = ''AD'' AND `domain` = dc.`name` AND `username` = dc.`username`)',
                    'SELECT 1');
                PREPARE stmt FROM @sql; EXECUTE stmt; DEALLOCATE PREPARE stmt",
                ["037_mig_link_group_credentials_2"] = @"
                INSERT INTO `group_credentials` (`group_id`, `credential_id`, `priority`)
                SELECT g.`id`, c.`id`, 1
                FROM `ip_groups` g
                JOIN `scan_credentials` c ON c.`domain` = g.`subnets` AND c.`credential_type` = 'AD'
                WHERE g.`group_type` = 'domain'
                AND NOT EXISTS (SELECT 1 FROM `group_credentials` WHERE `group_id` = g.`id` AND `credential_id` = c.`id`)",
                ["038b_cleanup_old_domain_settings"] = @"
                DELETE FROM `app_settings` WHERE `setting_key` IN ('ad_domain', 'ad_username', 'ad_password', 'AdSyncIntervalHours')",
                ["039_drop_domain_configs"] = @"
                DROP TABLE IF EXISTS `domain_configs`",
                ["040_network_devices_entity_mib"] = @"
                ALTER TABLE `network_devices`
                    ADD COLUMN `serial_number` VARCHAR(128) NOT NULL DEFAULT '' AFTER `kunye_no`,
                    ADD COLUMN `hardware_revision` VARCHAR(128) NOT NULL DEFAULT '' AFTER `serial_number`,
                    ADD COLUMN `sys_descr` VARCHAR(512) NOT NULL DEFAULT '' AFTER `hardware_revision`",
                ["031_scan_logs"] = @"
                CREATE TABLE IF NOT EXISTS `scan_logs` (
                    `id` INT AUTO_INCREMENT PRIMARY KEY,
                    `scan_type` VARCHAR(64) NOT NULL DEFAULT '',
                    `group_name` VARCHAR(256) NOT NULL DEFAULT '',
                    `status` VARCHAR(32) NOT NULL DEFAULT '',
                    `message` VARCHAR(2048) NOT NULL DEFAULT '',
                    `devices_found` INT NOT NULL DEFAULT 0,
                    `duration_ms` BIGINT NOT NULL DEFAULT 0,
                    `started_at` TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    `completed_at` TIMESTAMP NULL,
                    INDEX `IX_scan_logs_StartedAt` (`started_at`),
                    INDEX `IX_scan_logs_ScanType` (`scan_type`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["041_network_devices_ssh_detail"] = @"
                SET @col_exists = (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'network_devices' AND COLUMN_NAME = 'ssh_detail_json');
                SET @sql = IF(@col_exists = 0, 'ALTER TABLE `network_devices` ADD COLUMN `ssh_detail_json` LONGTEXT NULL AFTER `sys_descr`', 'SELECT 1');
                PREPARE stmt FROM @sql; EXECUTE stmt; DEALLOCATE PREPARE stmt",
                ["042_network_devices_ssh_detail_fix_null"] =
                    "UPDATE `network_devices` SET `ssh_detail_json` = '' WHERE `ssh_detail_json` IS NULL",
                ["043_network_devices_ssh_detail_not_null"] =
                    "ALTER TABLE `network_devices` MODIFY COLUMN `ssh_detail_json` LONGTEXT NULL",
                ["044_agent_status_log"] = @"CREATE TABLE IF NOT EXISTS `agent_status_log` (
                `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `is_online` TINYINT(1) NOT NULL DEFAULT 0,
                `reason` VARCHAR(16) NOT NULL DEFAULT '',
                `timestamp` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                INDEX `IX_agent_status_log_AgentId_Timestamp` (`agent_id`, `timestamp`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["045_ad_user_cache"] = @"CREATE TABLE IF NOT EXISTS `ad_user_cache` (
                `username` VARCHAR(100) NOT NULL PRIMARY KEY,
                `display_name` VARCHAR(200) NOT NULL DEFAULT '',
                `department` VARCHAR(200) NOT NULL DEFAULT '',
                `title` VARCHAR(200) NOT NULL DEFAULT '',
                `last_synced_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["046_ad_user_cache_extra_cols"] = @"
                ALTER TABLE `ad_user_cache`
                    ADD COLUMN `email` VARCHAR(200) NOT NULL DEFAULT '' AFTER `title`,
                    ADD COLUMN `last_logon` DATETIME(6) NULL AFTER `email`,
                    ADD COLUMN `password_last_set` DATETIME(6) NULL AFTER `last_logon`,
                    ADD COLUMN `is_enabled` TINYINT(1) NOT NULL DEFAULT 1 AFTER `password_last_set`",
                ["049_ad_cache_dn"] = @"
                ALTER TABLE `ad_user_cache`
                    ADD COLUMN `distinguished_name` VARCHAR(500) NOT NULL DEFAULT '' AFTER `email`",
                ["048_email_logs"] = @"
                CREATE TABLE IF NOT EXISTS `email_logs` (
                    `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `recipient` VARCHAR(512) NOT NULL DEFAULT '',
                    `subject` VARCHAR(512) NOT NULL DEFAULT '',
                    `mail_type` VARCHAR(64) NOT NULL DEFAULT '',
                    `is_success` TINYINT(1) NOT NULL DEFAULT 0,
                    `error_message` VARCHAR(1024) NOT NULL DEFAULT '',
                    `sent_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    INDEX `ix_email_logs_sent_at` (`sent_at`),
                    INDEX `ix_email_logs_recipient` (`recipient`),
                    INDEX `ix_email_logs_mail_type` (`mail_type`),
                    INDEX `ix_email_logs_is_success` (`is_success`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["047_agent_update_logs"] = @"
                CREATE TABLE IF NOT EXISTS `agent_update_logs` (
                    `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `agent_id` VARCHAR(128) NOT NULL DEFAULT '',
                    `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                    `old_version` VARCHAR(32) NOT NULL DEFAULT '',
                    `new_version` VARCHAR(32) NOT NULL DEFAULT '',
                    `status` VARCHAR(32) NOT NULL DEFAULT '',
                    `message` VARCHAR(1024) NOT NULL DEFAULT '',
                    `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    INDEX `ix_agent_id` (`agent_id`),
                    INDEX `ix_created_at` (`created_at`),
                    INDEX `ix_status` (`status`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["050_agent_tags"] = @"
                CREATE TABLE IF NOT EXISTS `agent_tags` (
                    `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `name` VARCHAR(100) NOT NULL DEFAULT '',
                    `color` VARCHAR(20) NOT NULL DEFAULT '#3b82f6',
                    `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["052_alert_rules"] = @"
                CREATE TABLE IF NOT EXISTS `alert_rules` (
                    `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `name` VARCHAR(200) NOT NULL DEFAULT '',
                    `metric` VARCHAR(50) NOT NULL DEFAULT '',
                    `threshold` INT NOT NULL DEFAULT 90,
                    `is_enabled` TINYINT(1) NOT NULL DEFAULT 1,
                    `notify_email` TINYINT(1) NOT NULL DEFAULT 1,
                    `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["053_alert_logs"] = @"
                CREATE TABLE IF NOT EXISTS `alert_logs` (
                    `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `rule_id` INT NOT NULL,
                    `agent_id` VARCHAR(128) NOT NULL DEFAULT '',
                    `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                    `metric` VARCHAR(50) NOT NULL DEFAULT '',
                    `value` DOUBLE NOT NULL DEFAULT 0,
                    `threshold` INT NOT NULL DEFAULT 0,
                    `message` VARCHAR(500) NOT NULL DEFAULT '',
                    `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    INDEX `ix_alert_logs_created` (`created_at`),
                    INDEX `ix_alert_logs_agent` (`agent_id`),
                    INDEX `ix_alert_logs_metric` (`metric`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["051_agent_tag_assignments"] = @"
                CREATE TABLE IF NOT EXISTS `agent_tag_assignments` (
                    `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `agent_id` VARCHAR(128) NOT NULL DEFAULT '',
                    `tag_id` INT NOT NULL,
                    INDEX `ix_ata_agent` (`agent_id`),
                    INDEX `ix_ata_tag` (`tag_id`),
                    UNIQUE KEY `uq_ata` (`agent_id`, `tag_id`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["058_agent_maintenance"] = @"
                ALTER TABLE `agents` ADD COLUMN `is_maintenance` TINYINT(1) NOT NULL DEFAULT 0",
                ["056_scheduled_tasks"] = @"
                CREATE TABLE IF NOT EXISTS `scheduled_tasks` (
                    `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `name` VARCHAR(200) NOT NULL DEFAULT '',
                    `command` VARCHAR(2000) NOT NULL DEFAULT '',
                    `command_type` VARCHAR(20) NOT NULL DEFAULT 'cmd',
                    `target_agents` VARCHAR(4000) NOT NULL DEFAULT '',
                    `cron_expression` VARCHAR(100) NOT NULL DEFAULT '',
                    `schedule_type` VARCHAR(20) NOT NULL DEFAULT 'once',
                    `scheduled_at` DATETIME(6) NULL,
                    `last_run_at` DATETIME(6) NULL,
                    `next_run_at` DATETIME(6) NULL,
                    `is_enabled` TINYINT(1) NOT NULL DEFAULT 1,
                    `created_by` VARCHAR(100) NOT NULL DEFAULT '',
                    `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    INDEX `ix_st_enabled` (`is_enabled`),
                    INDEX `ix_st_next` (`next_run_at`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["057_scheduled_task_logs"] = @"
                CREATE TABLE IF NOT EXISTS `scheduled_task_logs` (
                    `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `task_id` INT NOT NULL,
                    `agent_id` VARCHAR(128) NOT NULL DEFAULT '',
                    `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                    `output` TEXT NOT NULL,
                    `status` VARCHAR(20) NOT NULL DEFAULT 'OK',
                    `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    INDEX `ix_stl_task` (`task_id`),
                    INDEX `ix_stl_created` (`created_at`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["055_session_logs"] = @"
                CREATE TABLE IF NOT EXISTS `session_logs` (
                    `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `agent_id` VARCHAR(128) NOT NULL DEFAULT '',
                    `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                    `username` VARCHAR(200) NOT NULL DEFAULT '',
                    `event_type` VARCHAR(20) NOT NULL DEFAULT 'Login',
                    `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    INDEX `ix_session_agent` (`agent_id`),
                    INDEX `ix_session_created` (`created_at`),
                    INDEX `ix_session_user` (`username`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["054_usb_device_logs"] = @"
                CREATE TABLE IF NOT EXISTS `usb_device_logs` (
                    `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `agent_id` VARCHAR(128) NOT NULL DEFAULT '',
                    `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                    `device_id` VARCHAR(500) NOT NULL DEFAULT '',
                    `device_name` VARCHAR(300) NOT NULL DEFAULT '',
                    `manufacturer` VARCHAR(200) NOT NULL DEFAULT '',
                    `device_type` VARCHAR(100) NOT NULL DEFAULT '',
                    `serial_number` VARCHAR(200) NOT NULL DEFAULT '',
                    `event_type` VARCHAR(20) NOT NULL DEFAULT 'Connected',
                    `active_user` VARCHAR(100) NOT NULL DEFAULT '',
                    `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    INDEX `ix_usb_agent` (`agent_id`),
                    INDEX `ix_usb_created` (`created_at`),
                    INDEX `ix_usb_device` (`device_id`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["050_agent_tags_created_by"] = "ALTER TABLE `agent_tags` ADD COLUMN `created_by` VARCHAR(100) NOT NULL DEFAULT '' AFTER `color`",
                ["053_alert_rules_action"] = @"ALTER TABLE `alert_rules` ADD COLUMN `action_type` VARCHAR(50) NOT NULL DEFAULT 'log' AFTER `notify_email`,
                ADD COLUMN `action_command` VARCHAR(500) NOT NULL DEFAULT '' AFTER `action_type`",
                ["055_dhcp_alerts"] = @"
                CREATE TABLE IF NOT EXISTS `dhcp_alerts` (
                    `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `server_ip` VARCHAR(45) NOT NULL DEFAULT '',
                    `mac_address` VARCHAR(17) NOT NULL DEFAULT '',
                    `detected_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                    `sms_sent` TINYINT(1) NOT NULL DEFAULT 0,
                    `switch_name` VARCHAR(128) NOT NULL DEFAULT '',
                    `switch_port` VARCHAR(64) NOT NULL DEFAULT '',
                    `message` VARCHAR(500) NOT NULL DEFAULT '',
                    INDEX `ix_dhcp_detected` (`detected_at`),
                    INDEX `ix_dhcp_server` (`server_ip`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["056_user_phone"] = @"ALTER TABLE `app_users` ADD COLUMN `phone` VARCHAR(20) NOT NULL DEFAULT '' AFTER `email`",
                ["057_cleanup_unused_settings"] = @"DELETE FROM `app_settings` WHERE `setting_key` IN ('server.url', 'DhcpMonitorPhoneNumbers', 'DhcpMonitorNotifyType')",
                ["058_session_rules"] = @"CREATE TABLE IF NOT EXISTS `session_rules` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `rule_type` VARCHAR(16) NOT NULL DEFAULT 'user',
                `target_name` VARCHAR(200) NOT NULL DEFAULT '',
                `max_sessions` INT NOT NULL DEFAULT 1,
                `description` VARCHAR(512) NOT NULL DEFAULT '',
                `is_active` TINYINT(1) NOT NULL DEFAULT 1,
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(64) NOT NULL DEFAULT '',
                UNIQUE INDEX `IX_session_rules_type_target` (`rule_type`, `target_name`),
                INDEX `IX_session_rules_active` (`is_active`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["059_auto_shutdown_log"] = @"CREATE TABLE IF NOT EXISTS `auto_shutdown_log` (
                `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `agent_id` VARCHAR(128) NOT NULL DEFAULT '',
                `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                `active_user` VARCHAR(128) NOT NULL DEFAULT '',
                `result` VARCHAR(32) NOT NULL DEFAULT '',
                `trigger` VARCHAR(16) NOT NULL DEFAULT 'scheduled',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                INDEX `ix_asl_created` (`created_at`),
                INDEX `ix_asl_agent` (`agent_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["060_auto_shutdown_exclusion"] = @"CREATE TABLE IF NOT EXISTS `auto_shutdown_exclusion` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `agent_id` VARCHAR(128) NOT NULL DEFAULT '',
                `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                `created_by` VARCHAR(100) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                UNIQUE KEY `uq_ase_agent` (`agent_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["061_auto_shutdown_exclusion_mode"] = @"ALTER TABLE `auto_shutdown_exclusion` ADD COLUMN `mode` VARCHAR(16) NOT NULL DEFAULT 'exclude' AFTER `machine_name`",
                ["062_sessions_perm_view_to_rulesview"] = @"INSERT IGNORE INTO `app_role_permissions` (`role_id`, `permission`) SELECT `role_id`, 'sessions.rules.view' FROM `app_role_permissions` WHERE `permission`='sessions.view'",
                ["063_sessions_perm_manage_to_drop"] = @"INSERT IGNORE INTO `app_role_permissions` (`role_id`, `permission`) SELECT `role_id`, 'sessions.drop' FROM `app_role_permissions` WHERE `permission`='sessions.manage'",
                ["064_sessions_perm_manage_to_rulesmanage"] = @"INSERT IGNORE INTO `app_role_permissions` (`role_id`, `permission`) SELECT `role_id`, 'sessions.rules.manage' FROM `app_role_permissions` WHERE `permission`='sessions.manage'",
                ["065_sessions_perm_manage_to_rulesview"] = @"INSERT IGNORE INTO `app_role_permissions` (`role_id`, `permission`) SELECT `role_id`, 'sessions.rules.view' FROM `app_role_permissions` WHERE `permission`='sessions.manage'",
                ["066_sessions_perm_drop_old_manage"] = @"DELETE FROM `app_role_permissions` WHERE `permission`='sessions.manage'",
                ["067_vmware_hosts"] = @"CREATE TABLE IF NOT EXISTS `vmware_hosts` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `source` VARCHAR(128) NOT NULL DEFAULT '',
                `moref` VARCHAR(128) NOT NULL DEFAULT '',
                `name` VARCHAR(256) NOT NULL DEFAULT '',
                `connection_state` VARCHAR(32) NOT NULL DEFAULT '',
                `power_state` VARCHAR(32) NOT NULL DEFAULT '',
                `cpu_count` INT NOT NULL DEFAULT 0,
                `cpu_mhz` BIGINT NOT NULL DEFAULT 0,
                `memory_mb` BIGINT NOT NULL DEFAULT 0,
                `vm_count` INT NOT NULL DEFAULT 0,
                `model` VARCHAR(128) NOT NULL DEFAULT '',
                `version` VARCHAR(64) NOT NULL DEFAULT '',
                `last_seen` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                UNIQUE KEY `uq_vmh` (`source`, `moref`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["068_vmware_vms"] = @"CREATE TABLE IF NOT EXISTS `vmware_vms` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `source` VARCHAR(128) NOT NULL DEFAULT '',
                `moref` VARCHAR(128) NOT NULL DEFAULT '',
                `name` VARCHAR(256) NOT NULL DEFAULT '',
                `host_name` VARCHAR(128) NOT NULL DEFAULT '',
                `power_state` VARCHAR(32) NOT NULL DEFAULT '',
                `guest_os` VARCHAR(256) NOT NULL DEFAULT '',
                `ip_address` VARCHAR(64) NOT NULL DEFAULT '',
                `cpu_count` INT NOT NULL DEFAULT 0,
                `memory_mb` BIGINT NOT NULL DEFAULT 0,
                `disk_gb` BIGINT NOT NULL DEFAULT 0,
                `tools_status` VARCHAR(64) NOT NULL DEFAULT '',
                `uuid` VARCHAR(128) NOT NULL DEFAULT '',
                `last_seen` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                UNIQUE KEY `uq_vmv` (`source`, `moref`),
                INDEX `ix_vmv_name` (`name`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["069_vmware_targets"] = @"CREATE TABLE IF NOT EXISTS `vmware_targets` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `source` VARCHAR(128) NOT NULL DEFAULT '',
                `method` VARCHAR(16) NOT NULL DEFAULT 'rest',
                `username` VARCHAR(128) NOT NULL DEFAULT '',
                `password` VARCHAR(256) NOT NULL DEFAULT '',
                `snmp_community` VARCHAR(128) NOT NULL DEFAULT 'public',
                `is_enabled` TINYINT(1) NOT NULL DEFAULT 1,
                `interval_hours` INT NOT NULL DEFAULT 12,
                `last_scan_at` DATETIME(6) NULL,
                `last_result` VARCHAR(512) NOT NULL DEFAULT '',
                UNIQUE KEY `uq_vmt` (`source`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["070_admin_message_schedules"] = @"CREATE TABLE IF NOT EXISTS `admin_message_schedules` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `sender` VARCHAR(64) NOT NULL DEFAULT 'Admin',
                `title` VARCHAR(128) NOT NULL DEFAULT '',
                `body` TEXT NOT NULL,
                `priority` VARCHAR(16) NOT NULL DEFAULT 'info',
                `target_agents` MEDIUMTEXT NOT NULL,
                `machine_names_json` MEDIUMTEXT NOT NULL,
                `schedule_type` VARCHAR(16) NOT NULL DEFAULT 'once',
                `interval_minutes` INT NOT NULL DEFAULT 0,
                `time_of_day` VARCHAR(5) NOT NULL DEFAULT '09:00',
                `days_of_week` VARCHAR(32) NOT NULL DEFAULT '',
                `window_start` VARCHAR(5) NOT NULL DEFAULT '',
                `window_end` VARCHAR(5) NOT NULL DEFAULT '',
                `start_at` DATETIME(6) NOT NULL,
                `end_at` DATETIME(6) NULL,
                `is_enabled` TINYINT(1) NOT NULL DEFAULT 1,
                `next_run_at` DATETIME(6) NULL,
                `last_run_at` DATETIME(6) NULL,
                `run_count` INT NOT NULL DEFAULT 0,
                `created_by` VARCHAR(64) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                INDEX `ix_ams_enabled_next` (`is_enabled`, `next_run_at`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["071_admin_messages_schedule_id"] = @"ALTER TABLE `admin_messages` ADD COLUMN `schedule_id` INT NULL AFTER `sent_at`, ADD INDEX `ix_am_schedule_id` (`schedule_id`)",
                ["072_web_filter_rules"] = @"CREATE TABLE IF NOT EXISTS `web_filter_rules` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `name` VARCHAR(128) NOT NULL DEFAULT '',
                `is_enabled` TINYINT(1) NOT NULL DEFAULT 1,
                `action` VARCHAR(16) NOT NULL DEFAULT 'block',
                `patterns` MEDIUMTEXT NOT NULL,
                `apply_to_all` TINYINT(1) NOT NULL DEFAULT 0,
                `target_tag_ids` VARCHAR(1024) NOT NULL DEFAULT '',
                `exclude_tag_ids` VARCHAR(1024) NOT NULL DEFAULT '',
                `created_by` VARCHAR(100) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `updated_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["073_web_filter_groups"] = @"CREATE TABLE IF NOT EXISTS `web_filter_groups` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `name` VARCHAR(128) NOT NULL DEFAULT '',
                `color` VARCHAR(20) NOT NULL DEFAULT '#3b82f6',
                `description` VARCHAR(512) NOT NULL DEFAULT '',
                `created_by` VARCHAR(100) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["074_web_filter_group_members"] = @"CREATE TABLE IF NOT EXISTS `web_filter_group_members` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `group_id` INT NOT NULL,
                `agent_id` VARCHAR(128) NOT NULL DEFAULT '',
                UNIQUE KEY `uq_wfgm` (`group_id`, `agent_id`),
                INDEX `ix_wfgm_agent` (`agent_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["075_web_filter_rules_group_ids"] = @"ALTER TABLE `web_filter_rules` ADD COLUMN `target_group_ids` VARCHAR(1024) NOT NULL DEFAULT '' AFTER `apply_to_all`, ADD COLUMN `exclude_group_ids` VARCHAR(1024) NOT NULL DEFAULT '' AFTER `target_group_ids`",
                ["077_sifreli_kolonlar_genisletildi"] = @"ALTER TABLE `ip_groups` MODIFY COLUMN `snmp_community` VARCHAR(512) NOT NULL DEFAULT 'public'",
                ["078_scan_credentials_sifreli_kolonlar"] = @"ALTER TABLE `scan_credentials` MODIFY COLUMN `password_encrypted` VARCHAR(512) NOT NULL DEFAULT '', MODIFY COLUMN `snmp_community` VARCHAR(512) NOT NULL DEFAULT ''",
                ["079_vmware_targets_sifreli_kolonlar"] = @"ALTER TABLE `vmware_targets` MODIFY COLUMN `password` VARCHAR(512) NOT NULL DEFAULT '', MODIFY COLUMN `snmp_community` VARCHAR(512) NOT NULL DEFAULT 'public'",
                ["080_agents_machine_key"] = "ALTER TABLE `agents` ADD COLUMN `machine_key` VARCHAR(64) NOT NULL DEFAULT ''",
                ["081_agents_previous_machine_name"] = "ALTER TABLE `agents` ADD COLUMN `previous_machine_name` VARCHAR(128) NULL",
                ["082_agents_renamed_at"] = "ALTER TABLE `agents` ADD COLUMN `renamed_at` DATETIME(6) NULL",
                ["084_user_device_groups"] = @"CREATE TABLE IF NOT EXISTS `user_device_groups` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `user_id` INT NOT NULL,
                `group_id` INT NOT NULL,
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(100) NOT NULL DEFAULT '',
                UNIQUE KEY `uq_udg` (`user_id`, `group_id`),
                INDEX `ix_udg_user` (`user_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["083_agents_machine_key_index"] = "ALTER TABLE `agents` ADD INDEX `ix_agents_machine_key` (`machine_key`)",
                ["085_facilities"] = @"CREATE TABLE IF NOT EXISTS `facilities` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `code` VARCHAR(32) NOT NULL DEFAULT '',
                `name` VARCHAR(150) NOT NULL DEFAULT '',
                `is_active` TINYINT(1) NOT NULL DEFAULT 1,
                `note` VARCHAR(500) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(100) NOT NULL DEFAULT '',
                `updated_at` DATETIME(6) NULL,
                `updated_by` VARCHAR(100) NOT NULL DEFAULT '',
                UNIQUE KEY `uq_facility_code` (`code`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["086_facility_rules"] = @"CREATE TABLE IF NOT EXISTS `facility_rules` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `facility_id` INT NOT NULL,
                `rule_type` INT NOT NULL DEFAULT 0,
                `value` VARCHAR(200) NOT NULL DEFAULT '',
                `priority` INT NOT NULL DEFAULT 100,
                `is_active` TINYINT(1) NOT NULL DEFAULT 1,
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(100) NOT NULL DEFAULT '',
                INDEX `ix_fr_facility` (`facility_id`),
                INDEX `ix_fr_priority` (`priority`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["087_user_facilities"] = @"CREATE TABLE IF NOT EXISTS `user_facilities` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `user_id` INT NOT NULL,
                `facility_id` INT NOT NULL,
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(100) NOT NULL DEFAULT '',
                UNIQUE KEY `uq_uf` (`user_id`, `facility_id`),
                INDEX `ix_uf_user` (`user_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["088_agents_facility_id"] = "ALTER TABLE `agents` ADD COLUMN `facility_id` INT NULL",
                ["089_agents_facility_source"] = "ALTER TABLE `agents` ADD COLUMN `facility_source` VARCHAR(16) NOT NULL DEFAULT ''",
                ["090_agents_facility_index"] = "ALTER TABLE `agents` ADD INDEX `ix_agents_facility` (`facility_id`)",
                ["091_software_deployments_deployed_by"] = "ALTER TABLE `software_deployments` ADD COLUMN `deployed_by` VARCHAR(100) NOT NULL DEFAULT ''",
                ["092_software_deployments_index"] = "ALTER TABLE `software_deployments` ADD INDEX `ix_sd_agent_created` (`agent_id`, `created_at`)",
                ["093_facilities_responsible"] = "ALTER TABLE `facilities` ADD COLUMN `responsible` VARCHAR(150) NOT NULL DEFAULT ''",
                ["094_facilities_phone"] = "ALTER TABLE `facilities` ADD COLUMN `phone` VARCHAR(50) NOT NULL DEFAULT ''",
                ["095_facilities_email"] = "ALTER TABLE `facilities` ADD COLUMN `email` VARCHAR(300) NOT NULL DEFAULT ''",
                ["096_facilities_district"] = "ALTER TABLE `facilities` ADD COLUMN `district` VARCHAR(100) NOT NULL DEFAULT ''",
                ["097_facilities_enrollment_key"] = "ALTER TABLE `facilities` ADD COLUMN `enrollment_key` VARCHAR(300) NOT NULL DEFAULT ''",
                ["098_agents_reported_facility_code"] = "ALTER TABLE `agents` ADD COLUMN `reported_facility_code` VARCHAR(32) NOT NULL DEFAULT ''",
                ["099_agents_purchase_date"] = "ALTER TABLE `agents` ADD COLUMN `purchase_date` DATE NULL",
                ["100_agents_warranty_end"] = "ALTER TABLE `agents` ADD COLUMN `warranty_end` DATE NULL",
                ["101_agents_supplier"] = "ALTER TABLE `agents` ADD COLUMN `supplier` VARCHAR(150) NOT NULL DEFAULT ''",
                ["102_islem_loglari"] = @"CREATE TABLE IF NOT EXISTS `islem_loglari` (
                `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `username` VARCHAR(128) NOT NULL DEFAULT '',
                `ip` VARCHAR(64) NOT NULL DEFAULT '',
                `action` VARCHAR(64) NOT NULL DEFAULT '',
                `category` VARCHAR(32) NOT NULL DEFAULT '',
                `target_agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `target_name` VARCHAR(190) NOT NULL DEFAULT '',
                `facility_id` INT NULL,
                `detail` VARCHAR(1000) NOT NULL DEFAULT '',
                `before_value` TEXT NULL,
                `after_value` TEXT NULL,
                `result` VARCHAR(32) NOT NULL DEFAULT 'ok',
                INDEX `ix_il_created` (`created_at`),
                INDEX `ix_il_user` (`username`),
                INDEX `ix_il_agent` (`target_agent_id`),
                INDEX `ix_il_facility` (`facility_id`),
                INDEX `ix_il_category` (`category`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["103_talepler"] = @"CREATE TABLE IF NOT EXISTS `talepler` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `no` VARCHAR(20) NOT NULL DEFAULT '',
                `facility_id` INT NULL,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                `title` VARCHAR(200) NOT NULL DEFAULT '',
                `description` TEXT NULL,
                `category` VARCHAR(40) NOT NULL DEFAULT 'Diğer',
                `priority` VARCHAR(20) NOT NULL DEFAULT 'Normal',
                `status` VARCHAR(20) NOT NULL DEFAULT 'Yeni',
                `requester` VARCHAR(150) NOT NULL DEFAULT '',
                `requester_phone` VARCHAR(50) NOT NULL DEFAULT '',
                `assigned_to` VARCHAR(128) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(128) NOT NULL DEFAULT '',
                `updated_at` DATETIME(6) NULL,
                `updated_by` VARCHAR(128) NOT NULL DEFAULT '',
                `closed_at` DATETIME(6) NULL,
                `resolution` TEXT NULL,
                UNIQUE KEY `uq_talep_no` (`no`),
                INDEX `ix_talep_facility` (`facility_id`),
                INDEX `ix_talep_agent` (`agent_id`),
                INDEX `ix_talep_status` (`status`),
                INDEX `ix_talep_created` (`created_at`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["105_web_filter_rules_facility"] = "ALTER TABLE `web_filter_rules` ADD COLUMN `facility_id` INT NULL",
                ["106_printers_facility"] = "ALTER TABLE `printers` ADD COLUMN `facility_id` INT NULL",
                ["107_network_devices_facility"] = "ALTER TABLE `network_devices` ADD COLUMN `facility_id` INT NULL",
                ["108_yazilim_lisanslari"] = @"CREATE TABLE IF NOT EXISTS `yazilim_lisanslari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `name` VARCHAR(150) NOT NULL DEFAULT '',
                `match_keyword` VARCHAR(200) NOT NULL DEFAULT '',
                `owned_count` INT NOT NULL DEFAULT 0,
                `facility_id` INT NULL,
                `supplier` VARCHAR(150) NOT NULL DEFAULT '',
                `purchase_date` DATETIME(6) NULL,
                `expiry_date` DATETIME(6) NULL,
                `note` VARCHAR(500) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(128) NOT NULL DEFAULT '',
                `updated_at` DATETIME(6) NULL,
                `updated_by` VARCHAR(128) NOT NULL DEFAULT '',
                INDEX `ix_lisans_facility` (`facility_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["109_dosya_dagitimlari"] = @"CREATE TABLE IF NOT EXISTS `dosya_dagitimlari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `name` VARCHAR(200) NOT NULL DEFAULT '',
                `file_name` VARCHAR(200) NOT NULL DEFAULT '',
                `stored_path` VARCHAR(400) NOT NULL DEFAULT '',
                `size_bytes` BIGINT NOT NULL DEFAULT 0,
                `target_path` VARCHAR(400) NOT NULL DEFAULT '',
                `overwrite` TINYINT(1) NOT NULL DEFAULT 1,
                `status` VARCHAR(20) NOT NULL DEFAULT 'Bekliyor',
                `total_targets` INT NOT NULL DEFAULT 0,
                `success_count` INT NOT NULL DEFAULT 0,
                `fail_count` INT NOT NULL DEFAULT 0,
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(128) NOT NULL DEFAULT '',
                INDEX `ix_dd_created` (`created_at`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["110_dosya_dagitim_hedefleri"] = @"CREATE TABLE IF NOT EXISTS `dosya_dagitim_hedefleri` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `dagitim_id` INT NOT NULL,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                `status` VARCHAR(20) NOT NULL DEFAULT 'Bekliyor',
                `message` VARCHAR(500) NOT NULL DEFAULT '',
                `updated_at` DATETIME(6) NULL,
                INDEX `ix_ddh_dagitim` (`dagitim_id`),
                INDEX `ix_ddh_agent` (`agent_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["111_guncelleme_durumlari"] = @"CREATE TABLE IF NOT EXISTS `guncelleme_durumlari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `scanned_at` DATETIME(6) NULL,
                `pending_count` INT NOT NULL DEFAULT 0,
                `critical_count` INT NOT NULL DEFAULT 0,
                `titles_json` TEXT NULL,
                `last_action` VARCHAR(20) NOT NULL DEFAULT '',
                `last_action_at` DATETIME(6) NULL,
                `last_action_by` VARCHAR(128) NOT NULL DEFAULT '',
                `last_result` VARCHAR(1000) NOT NULL DEFAULT '',
                `installed_count` INT NOT NULL DEFAULT 0,
                `reboot_required` TINYINT(1) NOT NULL DEFAULT 0,
                UNIQUE KEY `uq_gd_agent` (`agent_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["112_bitlocker_anahtarlari"] = @"CREATE TABLE IF NOT EXISTS `bitlocker_anahtarlari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `surucu` VARCHAR(10) NOT NULL DEFAULT '',
                `anahtar_id` VARCHAR(64) NOT NULL DEFAULT '',
                `anahtar_sifreli` TEXT NULL,
                `updated_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                UNIQUE KEY `uq_bl` (`agent_id`, `surucu`, `anahtar_id`),
                INDEX `ix_bl_agent` (`agent_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["113_users_totp_secret"] = "ALTER TABLE `app_users` ADD COLUMN `totp_secret` TEXT NULL",
                ["114_users_totp_enabled"] = "ALTER TABLE `app_users` ADD COLUMN `totp_enabled` TINYINT(1) NOT NULL DEFAULT 0",
                ["115_users_totp_recovery"] = "ALTER TABLE `app_users` ADD COLUMN `totp_recovery` TEXT NULL",
                ["116_nobet_kayitlari"] = @"CREATE TABLE IF NOT EXISTS `nobet_kayitlari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `username` VARCHAR(128) NOT NULL DEFAULT '',
                `start_at` DATETIME(6) NOT NULL,
                `end_at` DATETIME(6) NOT NULL,
                `facility_id` INT NULL,
                `note` VARCHAR(300) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(128) NOT NULL DEFAULT '',
                INDEX `ix_nobet_aralik` (`start_at`, `end_at`),
                INDEX `ix_nobet_kullanici` (`username`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["117_ad_grup_rolleri"] = @"CREATE TABLE IF NOT EXISTS `ad_grup_rolleri` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `group_name` VARCHAR(200) NOT NULL DEFAULT '',
                `role_id` INT NOT NULL,
                `facility_ids` VARCHAR(200) NOT NULL DEFAULT '',
                `auto_create` TINYINT(1) NOT NULL DEFAULT 0,
                `is_active` TINYINT(1) NOT NULL DEFAULT 1,
                `note` VARCHAR(300) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(128) NOT NULL DEFAULT '',
                INDEX `ix_adgrup_ad` (`group_name`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["118_facilities_recording"] = "ALTER TABLE `facilities` ADD COLUMN `recording_enabled` TINYINT(1) NOT NULL DEFAULT 0",
                ["119_oturum_kayitlari"] = @"CREATE TABLE IF NOT EXISTS `oturum_kayitlari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                `facility_id` INT NULL,
                `started_by` VARCHAR(128) NOT NULL DEFAULT '',
                `remote_user` VARCHAR(128) NOT NULL DEFAULT '',
                `started_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `ended_at` DATETIME(6) NULL,
                `frame_count` INT NOT NULL DEFAULT 0,
                `size_bytes` BIGINT NOT NULL DEFAULT 0,
                `folder` VARCHAR(200) NOT NULL DEFAULT '',
                `note` VARCHAR(300) NOT NULL DEFAULT '',
                INDEX `ix_kayit_agent` (`agent_id`),
                INDEX `ix_kayit_tarih` (`started_at`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["140_yazici_profilleri"] = @"CREATE TABLE IF NOT EXISTS `yazici_profilleri` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `ad` VARCHAR(160) NOT NULL DEFAULT '',
                `surucu` VARCHAR(200) NOT NULL DEFAULT '',
                `kaynak_yazici` VARCHAR(200) NOT NULL DEFAULT '',
                `kaynak_makine` VARCHAR(128) NOT NULL DEFAULT '',
                `devmode` LONGTEXT NULL,
                `aciklama` VARCHAR(500) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(128) NOT NULL DEFAULT '',
                INDEX `ix_yazici_profil_surucu` (`surucu`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["141_yazici_profil_alanlar"] = "ALTER TABLE `yazici_profilleri` ADD COLUMN `alanlar` LONGTEXT NULL",
                ["142_yazici_profil_komut"] = "ALTER TABLE `yazici_profilleri` ADD COLUMN `komut` LONGTEXT NULL",
                ["143_yazici_profil_komut_doldur"] = "UPDATE `yazici_profilleri` SET `komut` = '' WHERE `komut` IS NULL",
                ["144_yazici_profil_alanlar_doldur"] = "UPDATE `yazici_profilleri` SET `alanlar` = '' WHERE `alanlar` IS NULL",
                ["145_yazici_profil_devmode_doldur"] = "UPDATE `yazici_profilleri` SET `devmode` = '' WHERE `devmode` IS NULL",
                ["146_paket_args_uzun"] = "ALTER TABLE `software_packages` MODIFY COLUMN `silent_install_args` TEXT NOT NULL",
                ["147_dagitim_sonuc_uzun"] = "ALTER TABLE `software_deployments` MODIFY COLUMN `result_message` TEXT NOT NULL",
                ["148_garanti_kayitlari"] = @"CREATE TABLE IF NOT EXISTS `garanti_kayitlari` (
                `agent_id` VARCHAR(64) NOT NULL PRIMARY KEY,
                `uretici` VARCHAR(150) NOT NULL DEFAULT '',
                `seri_no` VARCHAR(100) NOT NULL DEFAULT '',
                `sku` VARCHAR(100) NOT NULL DEFAULT '',
                `garanti_baslangic` DATE NULL,
                `garanti_bitis` DATE NULL,
                `urun_adi` VARCHAR(200) NOT NULL DEFAULT '',
                `kaynak` VARCHAR(20) NOT NULL DEFAULT '',
                `durum` VARCHAR(20) NOT NULL DEFAULT '',
                `son_hata` TEXT NOT NULL,
                `son_sorgu` DATETIME(6) NULL,
                `sorgu_sayisi` INT NOT NULL DEFAULT 0,
                `guncelleme` DATETIME(6) NOT NULL,
                INDEX `ix_garanti_son_sorgu` (`son_sorgu`),
                INDEX `ix_garanti_durum` (`durum`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["149_misafir_baglantilari"] = @"CREATE TABLE IF NOT EXISTS `misafir_baglantilari` (
                `id` INT NOT NULL AUTO_INCREMENT,
                `token` VARCHAR(64) NOT NULL,
                `agent_id` VARCHAR(64) NOT NULL,
                `makine_adi` VARCHAR(128) NOT NULL DEFAULT '',
                `misafir_adi` VARCHAR(150) NOT NULL DEFAULT '',
                `izinler` VARCHAR(200) NOT NULL DEFAULT 'ekran',
                `olusturan` VARCHAR(128) NOT NULL DEFAULT '',
                `olusturan_ip` VARCHAR(64) NOT NULL DEFAULT '',
                `olusturma` DATETIME(6) NOT NULL,
                `bitis` DATETIME(6) NOT NULL,
                `iptal` TINYINT(1) NOT NULL DEFAULT 0,
                `iptal_eden` VARCHAR(128) NOT NULL DEFAULT '',
                `ilk_kullanim` DATETIME(6) NULL,
                `son_kullanim` DATETIME(6) NULL,
                `kullanim_sayisi` INT NOT NULL DEFAULT 0,
                `kullanan_ip` VARCHAR(64) NOT NULL DEFAULT '',
                PRIMARY KEY (`id`),
                UNIQUE KEY `ux_misafir_token` (`token`),
                KEY `ix_misafir_ajan` (`agent_id`),
                KEY `ix_misafir_bitis` (`bitis`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                ["139_masaustu_durumlari"] = @"CREATE TABLE IF NOT EXISTS `masaustu_durumlari` (
                `agent_id` VARCHAR(128) NOT NULL PRIMARY KEY,
                `sablon_id` INT NOT NULL DEFAULT 0,
                `imza` VARCHAR(128) NOT NULL DEFAULT '',
                `uygulanan` VARCHAR(64) NOT NULL DEFAULT '',
                `hata` VARCHAR(300) NULL,
                `zaman` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                INDEX `ix_masaustu_durum_sablon` (`sablon_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["138_masaustu_sigdirma_onarim"] = @"ALTER TABLE `masaustu_sablonlari`
                  ADD COLUMN `sigdirma` VARCHAR(16) NOT NULL DEFAULT 'doldur'",
                ["137_masaustu_tum_monitorler_onarim"] = @"ALTER TABLE `masaustu_sablonlari`
                  ADD COLUMN `tum_monitorler` TINYINT(1) NOT NULL DEFAULT 0",
                ["136_spf_copy_phase_onarim"] = @"ALTER TABLE `software_package_files`
                ADD COLUMN `copy_phase` VARCHAR(10) NOT NULL DEFAULT 'sonra'",
                ["135_spf_copy_phase"] = @"ALTER TABLE `software_package_files`
                ADD COLUMN `copy_phase` VARCHAR(10) NOT NULL DEFAULT 'sonra'",
                ["134_software_package_files"] = @"CREATE TABLE IF NOT EXISTS `software_package_files` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `package_id` INT NOT NULL,
                `file_name` VARCHAR(200) NOT NULL DEFAULT '',
                `stored_name` VARCHAR(220) NOT NULL DEFAULT '',
                `file_size` BIGINT NOT NULL DEFAULT 0,
                `target_path` VARCHAR(300) NOT NULL DEFAULT '',
                `overwrite` TINYINT(1) NOT NULL DEFAULT 1,
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(128) NOT NULL DEFAULT '',
                INDEX `ix_spf_paket` (`package_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["133_masaustu_sigdirma"] = @"ALTER TABLE `masaustu_sablonlari`
                  ADD COLUMN `sigdirma` VARCHAR(16) NOT NULL DEFAULT 'doldur'",
                ["132_masaustu_tum_monitorler"] = @"ALTER TABLE `masaustu_sablonlari`
                  ADD COLUMN `tum_monitorler` TINYINT(1) NOT NULL DEFAULT 0",
                ["131_masaustu_sablonlari"] = @"CREATE TABLE IF NOT EXISTS `masaustu_sablonlari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `ad` VARCHAR(120) NOT NULL DEFAULT '',
                `facility_id` INT NULL,
                `etkin` TINYINT(1) NOT NULL DEFAULT 1,
                `arka_plan_dosya` VARCHAR(200) NOT NULL DEFAULT '',
                `arka_plan_rengi` VARCHAR(9) NOT NULL DEFAULT '#0f172a',
                `duvar_kagidi_acik` TINYINT(1) NOT NULL DEFAULT 1,
                `kilit_ekrani_acik` TINYINT(1) NOT NULL DEFAULT 0,
                `alanlar` VARCHAR(400) NOT NULL DEFAULT '',
                `ek_metin` VARCHAR(500) NOT NULL DEFAULT '',
                `yazi_rengi` VARCHAR(9) NOT NULL DEFAULT '#ffffff',
                `yazi_boyutu` INT NOT NULL DEFAULT 16,
                `konum` VARCHAR(16) NOT NULL DEFAULT 'sag-ust',
                `kutu_saydamligi` INT NOT NULL DEFAULT 45,
                `yenileme_dakika` INT NOT NULL DEFAULT 30,
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(128) NOT NULL DEFAULT '',
                `updated_at` DATETIME(6) NULL,
                `updated_by` VARCHAR(128) NOT NULL DEFAULT '',
                INDEX `ix_masaustu_tesis` (`facility_id`, `etkin`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;",
                ["130_mail_kuyrugu"] = @"CREATE TABLE IF NOT EXISTS `mail_kuyrugu` (
                `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `alicilar` VARCHAR(1000) NOT NULL DEFAULT '',
                `konu` VARCHAR(300) NOT NULL DEFAULT '',
                `govde` MEDIUMTEXT NULL,
                `tur` VARCHAR(40) NOT NULL DEFAULT '',
                `deneme` INT NOT NULL DEFAULT 0,
                `son_hata` VARCHAR(500) NOT NULL DEFAULT '',
                `sonraki_deneme` DATETIME(6) NOT NULL,
                `durum` VARCHAR(16) NOT NULL DEFAULT 'bekliyor',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `gonderildi_at` DATETIME(6) NULL,
                INDEX `ix_mailkuyruk_durum` (`durum`, `sonraki_deneme`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["129_yazilim_degisiklikleri"] = @"CREATE TABLE IF NOT EXISTS `yazilim_degisiklikleri` (
                `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                `facility_id` INT NULL,
                `yazilim_adi` VARCHAR(250) NOT NULL DEFAULT '',
                `surum` VARCHAR(40) NOT NULL DEFAULT '',
                `islem` VARCHAR(16) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                INDEX `ix_yazfark_tarih` (`created_at`),
                INDEX `ix_yazfark_agent` (`agent_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["150_app_users_tercihler"] = "ALTER TABLE `app_users` ADD COLUMN `tercihler` LONGTEXT NULL",
                ["158_uygulama_engel_kurallari"] = @"CREATE TABLE IF NOT EXISTS `uygulama_engel_kurallari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `ad` VARCHAR(128) NOT NULL DEFAULT '',
                `etkin` TINYINT(1) NOT NULL DEFAULT 1,
                `programlar` TEXT NOT NULL,
                `tumu` TINYINT(1) NOT NULL DEFAULT 0,
                `facility_id` INT NULL,
                `hedef_gruplar` VARCHAR(1024) NOT NULL DEFAULT '',
                `hedef_makineler` MEDIUMTEXT NOT NULL,
                `haric_gruplar` VARCHAR(1024) NOT NULL DEFAULT '',
                `mesaj` VARCHAR(300) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(128) NOT NULL DEFAULT '',
                `updated_at` DATETIME(6) NULL,
                `updated_by` VARCHAR(128) NOT NULL DEFAULT ''
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["160_uygulama_engel_gruplari"] = @"CREATE TABLE IF NOT EXISTS `uygulama_engel_gruplari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `ad` VARCHAR(128) NOT NULL DEFAULT '',
                `aciklama` VARCHAR(512) NOT NULL DEFAULT '',
                `facility_id` INT NULL,
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(128) NOT NULL DEFAULT '',
                `updated_at` DATETIME(6) NULL,
                `updated_by` VARCHAR(128) NOT NULL DEFAULT '',
                INDEX `ix_uyengrp_tesis` (`facility_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["161_uygulama_engel_grup_uyeleri"] = @"CREATE TABLE IF NOT EXISTS `uygulama_engel_grup_uyeleri` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `grup_id` INT NOT NULL,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                UNIQUE INDEX `ux_uyenguye` (`grup_id`, `agent_id`),
                INDEX `ix_uyenguye_agent` (`agent_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["163_yama_katalogu"] = @"CREATE TABLE IF NOT EXISTS `yama_katalogu` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `winget_id` VARCHAR(128) NOT NULL DEFAULT '',
                `etkin` TINYINT(1) NOT NULL DEFAULT 1,
                `otomatik` TINYINT(1) NOT NULL DEFAULT 0,
                `son_surum` VARCHAR(64) NOT NULL DEFAULT '',
                `kurulum_url` VARCHAR(1024) NOT NULL DEFAULT '',
                `sha256` VARCHAR(64) NOT NULL DEFAULT '',
                `kurulum_turu` VARCHAR(16) NOT NULL DEFAULT '',
                `sessiz_parametre` TEXT NULL,
                `dosya_adi` VARCHAR(256) NOT NULL DEFAULT '',
                `son_denetim` DATETIME(6) NULL,
                `denetim_hatasi` VARCHAR(512) NOT NULL DEFAULT '',
                `paket_id` INT NULL,
                `depodaki_surum` VARCHAR(64) NOT NULL DEFAULT '',
                `onceki_dosya` VARCHAR(512) NOT NULL DEFAULT '',
                `indirme_durumu` VARCHAR(32) NOT NULL DEFAULT '',
                `indirme_hatasi` VARCHAR(512) NOT NULL DEFAULT '',
                `indirme_zamani` DATETIME(6) NULL,
                `guncelleyen` VARCHAR(128) NOT NULL DEFAULT '',
                UNIQUE INDEX `ux_yamakat_winget` (`winget_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["164_yama_katalogu_kesif"] = @"ALTER TABLE `yama_katalogu`
                ADD COLUMN `kaynak` VARCHAR(16) NOT NULL DEFAULT 'liste',
                ADD COLUMN `ad` VARCHAR(256) NOT NULL DEFAULT '',
                ADD COLUMN `kategori` VARCHAR(64) NOT NULL DEFAULT '',
                ADD COLUMN `mimari` VARCHAR(8) NOT NULL DEFAULT '',
                ADD COLUMN `turler` VARCHAR(128) NOT NULL DEFAULT '',
                ADD COLUMN `gerekli` VARCHAR(256) NOT NULL DEFAULT '',
                ADD COLUMN `haric` VARCHAR(256) NOT NULL DEFAULT '',
                ADD COLUMN `aciklama` VARCHAR(512) NOT NULL DEFAULT '',
                ADD COLUMN `uygunluk_sebebi` VARCHAR(512) NOT NULL DEFAULT ''",
                ["165_ag_baglantilari"] = @"CREATE TABLE IF NOT EXISTS `ag_baglantilari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `switch_ip` VARCHAR(45) NOT NULL DEFAULT '',
                `port_index` INT NOT NULL DEFAULT 0,
                `kopru_portu` INT NOT NULL DEFAULT 0,
                `port_adi` VARCHAR(128) NOT NULL DEFAULT '',
                `kaynak` VARCHAR(8) NOT NULL DEFAULT '',
                `komsu_ad` VARCHAR(128) NOT NULL DEFAULT '',
                `komsu_port` VARCHAR(128) NOT NULL DEFAULT '',
                `komsu_kimlik` VARCHAR(64) NOT NULL DEFAULT '',
                `komsu_ip` VARCHAR(45) NOT NULL DEFAULT '',
                `komsu_tanim` VARCHAR(255) NOT NULL DEFAULT '',
                `komsu_turu` VARCHAR(16) NOT NULL DEFAULT '',
                `uplink` TINYINT(1) NOT NULL DEFAULT 0,
                `mac_sayisi` INT NOT NULL DEFAULT 0,
                `port_hizi` VARCHAR(16) NOT NULL DEFAULT '',
                `port_durumu` VARCHAR(16) NOT NULL DEFAULT '',
                `hata_sayisi` BIGINT NOT NULL DEFAULT 0,
                `gorulen_cihazlar` TEXT NULL,
                `son_tarama` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                INDEX `ix_agbag_switch` (`switch_ip`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["166_ag_switch_kimlikleri"] = @"CREATE TABLE IF NOT EXISTS `ag_switch_kimlikleri` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `switch_ip` VARCHAR(45) NOT NULL DEFAULT '',
                `sistem_adi` VARCHAR(128) NOT NULL DEFAULT '',
                `mac_listesi` TEXT NULL,
                `komsu_sayisi` INT NOT NULL DEFAULT 0,
                `son_tarama` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                UNIQUE INDEX `ux_agkimlik_switch` (`switch_ip`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["167_betik_kutuphanesi"] = @"CREATE TABLE IF NOT EXISTS `betik_kutuphanesi` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `ad` VARCHAR(80) NOT NULL DEFAULT '',
                `aciklama` VARCHAR(255) NOT NULL DEFAULT '',
                `tur` VARCHAR(16) NOT NULL DEFAULT 'powershell',
                `icerik` TEXT NULL,
                `hizli` TINYINT(1) NOT NULL DEFAULT 0,
                `olusturan` VARCHAR(128) NOT NULL DEFAULT '',
                `guncelleyen` VARCHAR(128) NOT NULL DEFAULT '',
                `guncelleme` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                UNIQUE INDEX `ux_betik_ad` (`ad`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["168_agents_kritik_izleme"] = @"ALTER TABLE `agents`
                ADD COLUMN `kritik_izleme` TINYINT(1) NOT NULL DEFAULT 0,
                ADD COLUMN `kritik_dusme_bildirimi` DATETIME(6) NULL",
                ["169_zimmetler"] = @"CREATE TABLE IF NOT EXISTS `zimmetler` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `varlik_adi` VARCHAR(128) NOT NULL DEFAULT '',
                `varlik_turu` VARCHAR(32) NOT NULL DEFAULT '',
                `marka_model` VARCHAR(128) NOT NULL DEFAULT '',
                `seri_no` VARCHAR(64) NOT NULL DEFAULT '',
                `kunye_no` VARCHAR(64) NOT NULL DEFAULT '',
                `facility_id` INT NULL,
                `kisi_ad` VARCHAR(128) NOT NULL DEFAULT '',
                `kisi_kullanici` VARCHAR(128) NOT NULL DEFAULT '',
                `kisi_eposta` VARCHAR(255) NOT NULL DEFAULT '',
                `kisi_birim` VARCHAR(128) NOT NULL DEFAULT '',
                `durum` VARCHAR(16) NOT NULL DEFAULT 'onay_bekliyor',
                `teslim_tarihi` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `onay_zamani` DATETIME(6) NULL,
                `onay_bilgisi` VARCHAR(160) NOT NULL DEFAULT '',
                `iade_zamani` DATETIME(6) NULL,
                `iade_alan` VARCHAR(128) NOT NULL DEFAULT '',
                `onay_belirteci` VARCHAR(48) NOT NULL DEFAULT '',
                `red_gerekcesi` VARCHAR(500) NOT NULL DEFAULT '',
                `aciklama` TEXT NULL,
                `olusturan` VARCHAR(128) NOT NULL DEFAULT '',
                `olusturma` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                INDEX `ix_zimmet_agent` (`agent_id`),
                INDEX `ix_zimmet_belirtec` (`onay_belirteci`),
                INDEX `ix_zimmet_tesis` (`facility_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["170_izleme_kurallari"] = @"CREATE TABLE IF NOT EXISTS `izleme_kurallari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `tur` VARCHAR(16) NOT NULL DEFAULT '',
                `deger` VARCHAR(200) NOT NULL DEFAULT '',
                `kosul` VARCHAR(16) NOT NULL DEFAULT '',
                `facility_id` INT NULL,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `bildirim` TINYINT(1) NOT NULL DEFAULT 1,
                `aktif` TINYINT(1) NOT NULL DEFAULT 1,
                `aciklama` VARCHAR(200) NOT NULL DEFAULT '',
                `olusturan` VARCHAR(128) NOT NULL DEFAULT '',
                `olusturma` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["171_izleme_olaylari"] = @"CREATE TABLE IF NOT EXISTS `izleme_olaylari` (
                `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                `kural_id` INT NOT NULL DEFAULT 0,
                `tur` VARCHAR(16) NOT NULL DEFAULT '',
                `deger` VARCHAR(200) NOT NULL DEFAULT '',
                `olay` VARCHAR(16) NOT NULL DEFAULT '',
                `ayrinti` VARCHAR(500) NOT NULL DEFAULT '',
                `sorun` TINYINT(1) NOT NULL DEFAULT 0,
                `zaman` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                INDEX `ix_izolay_zaman` (`zaman`),
                INDEX `ix_izolay_ajan` (`agent_id`),
                INDEX `ix_izolay_kural` (`kural_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["172_facilities_tarayici_gecmisi"] = "ALTER TABLE `facilities` ADD COLUMN `tarayici_gecmisi` TINYINT(1) NOT NULL DEFAULT 0",
                ["173_ag_yedek_ayarlari"] = @"CREATE TABLE IF NOT EXISTS `ag_yedek_ayarlari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `device_ip` VARCHAR(64) NOT NULL DEFAULT '',
                `kullanici` VARCHAR(128) NOT NULL DEFAULT '',
                `sifre` VARCHAR(1024) NOT NULL DEFAULT '',
                `port` INT NOT NULL DEFAULT 22,
                `komut` VARCHAR(200) NOT NULL DEFAULT '',
                `son_komut` VARCHAR(200) NOT NULL DEFAULT '',
                `otomatik` TINYINT(1) NOT NULL DEFAULT 0,
                `son_basarili` DATETIME(6) NULL,
                `son_deneme` DATETIME(6) NULL,
                `son_hata` VARCHAR(500) NOT NULL DEFAULT '',
                `ardisik_hata` INT NOT NULL DEFAULT 0,
                UNIQUE INDEX `ux_agyedek_ip` (`device_ip`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["174_ag_yapilandirma_yedekleri"] = @"CREATE TABLE IF NOT EXISTS `ag_yapilandirma_yedekleri` (
                `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `device_ip` VARCHAR(64) NOT NULL DEFAULT '',
                `cihaz_adi` VARCHAR(128) NOT NULL DEFAULT '',
                `icerik` LONGTEXT NOT NULL,
                `ozet` VARCHAR(64) NOT NULL DEFAULT '',
                `boyut` INT NOT NULL DEFAULT 0,
                `satir` INT NOT NULL DEFAULT 0,
                `eklenen` INT NOT NULL DEFAULT 0,
                `silinen` INT NOT NULL DEFAULT 0,
                `komut` VARCHAR(200) NOT NULL DEFAULT '',
                `alan` VARCHAR(128) NOT NULL DEFAULT '',
                `zaman` DATETIME(6) NOT NULL,
                INDEX `ix_agyapyedek_ip` (`device_ip`, `id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["175_ag_elle_baglantilari"] = @"CREATE TABLE IF NOT EXISTS `ag_elle_baglantilari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `tur` VARCHAR(8) NOT NULL DEFAULT 'ekle',
                `a_dugum` VARCHAR(160) NOT NULL DEFAULT '',
                `a_port` VARCHAR(64) NOT NULL DEFAULT '',
                `b_dugum` VARCHAR(160) NOT NULL DEFAULT '',
                `b_port` VARCHAR(64) NOT NULL DEFAULT '',
                `aciklama` VARCHAR(255) NOT NULL DEFAULT '',
                `olusturan` VARCHAR(128) NOT NULL DEFAULT '',
                `olusturma` DATETIME(6) NOT NULL
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["176_ag_harita_konumlari"] = @"CREATE TABLE IF NOT EXISTS `ag_harita_konumlari` (
                `anahtar` VARCHAR(190) NOT NULL PRIMARY KEY,
                `x` DOUBLE NOT NULL DEFAULT 0,
                `y` DOUBLE NOT NULL DEFAULT 0,
                `guncelleyen` VARCHAR(128) NOT NULL DEFAULT '',
                `guncelleme` DATETIME(6) NOT NULL
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["177_network_devices_harita_grubu"] = "ALTER TABLE `network_devices` ADD COLUMN `harita_grubu` VARCHAR(128) NULL",
                ["162_uygulama_engel_paketler"] = @"ALTER TABLE `uygulama_engel_kurallari` ADD COLUMN `paketler` TEXT NULL",
                ["159_uygulama_engel_olaylari"] = @"CREATE TABLE IF NOT EXISTS `uygulama_engel_olaylari` (
                `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                `facility_id` INT NULL,
                `kullanici` VARCHAR(128) NOT NULL DEFAULT '',
                `program` VARCHAR(200) NOT NULL DEFAULT '',
                `yontem` VARCHAR(16) NOT NULL DEFAULT 'engellendi',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                INDEX `ix_uyengol_zaman` (`created_at`),
                INDEX `ix_uyengol_agent` (`agent_id`),
                INDEX `ix_uyengol_tesis` (`facility_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["156_ayar_degeri_uzun"] = "ALTER TABLE `app_settings` MODIFY COLUMN `setting_value` TEXT NOT NULL",
                ["157_mail_kuyrugu_alici_uzun"] = "ALTER TABLE `mail_kuyrugu` MODIFY COLUMN `alicilar` TEXT NOT NULL",
                ["155_gorev_hedef_uzun"] = "ALTER TABLE `scheduled_tasks` MODIFY COLUMN `target_agents` MEDIUMTEXT NOT NULL",
                ["154_makine_notlari"] = @"CREATE TABLE IF NOT EXISTS `makine_notlari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `not_metni` TEXT NULL,
                `herkese_acik` TINYINT(1) NOT NULL DEFAULT 1,
                `created_by` VARCHAR(128) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                INDEX `ix_mnot_agent` (`agent_id`),
                INDEX `ix_mnot_kisi` (`created_by`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["153_alert_logs_eylem"] = "ALTER TABLE `alert_logs` ADD COLUMN `eylem_komut` VARCHAR(500) NULL, ADD COLUMN `eylem_sonuc` TEXT NULL, ADD COLUMN `eylem_zamani` DATETIME(6) NULL",
                ["152_app_users_parola_politika"] = "ALTER TABLE `app_users` ADD COLUMN `parola_degisme` DATETIME(6) NULL, ADD COLUMN `parola_gecmisi` LONGTEXT NULL",
                ["151_misafir_tek_kullanim"] = "ALTER TABLE `misafir_baglantilari` ADD COLUMN `tek_kullanim` TINYINT(1) NOT NULL DEFAULT 1, ADD COLUMN `kapanma` DATETIME(6) NULL, ADD COLUMN `kapanma_sebebi` VARCHAR(32) NOT NULL DEFAULT ''",
                ["128_facilities_talep_geri_bildirim"] = "ALTER TABLE `facilities` ADD COLUMN `talep_geri_bildirim` TINYINT(1) NOT NULL DEFAULT 1",
                ["126_facilities_talep_acik"] = "ALTER TABLE `facilities` ADD COLUMN `talep_acik` TINYINT(1) NOT NULL DEFAULT 1",
                ["127_talepler_sla_uyari"] = "ALTER TABLE `talepler` ADD COLUMN `sla_uyari_zamani` DATETIME(6) NULL",
                ["125_yazici_sayac_gecmisi"] = @"CREATE TABLE IF NOT EXISTS `yazici_sayac_gecmisi` (
                `id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `printer_id` INT NOT NULL,
                `facility_id` INT NULL,
                `gun` DATE NOT NULL,
                `total_pages` BIGINT NOT NULL DEFAULT 0,
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                UNIQUE KEY `ux_sayac_yazici_gun` (`printer_id`, `gun`),
                INDEX `ix_sayac_gun` (`gun`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["123_yazilim_kaldirma_gorevleri"] = @"CREATE TABLE IF NOT EXISTS `yazilim_kaldirma_gorevleri` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `lisans_id` INT NULL,
                `keyword` VARCHAR(200) NOT NULL DEFAULT '',
                `app_name` VARCHAR(200) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(128) NOT NULL DEFAULT '',
                `expires_at` DATETIME(6) NOT NULL
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["124_yazilim_kaldirma_hedefleri"] = @"CREATE TABLE IF NOT EXISTS `yazilim_kaldirma_hedefleri` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `gorev_id` INT NOT NULL,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                `facility_id` INT NULL,
                `durum` VARCHAR(20) NOT NULL DEFAULT 'bekliyor',
                `mesaj` VARCHAR(500) NOT NULL DEFAULT '',
                `updated_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                UNIQUE KEY `ux_kaldirma_hedef` (`gorev_id`, `agent_id`),
                INDEX `ix_kaldirma_durum` (`durum`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["123_agents_acilis_zamani"] = "ALTER TABLE `agents` ADD COLUMN `acilis_zamani` DATETIME(6) NULL",
                ["122_talepler_requester_email"] = "ALTER TABLE `talepler` ADD COLUMN `requester_email` VARCHAR(200) NOT NULL DEFAULT ''",
                ["120_usb_politikalari"] = @"CREATE TABLE IF NOT EXISTS `usb_politikalari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `facility_id` INT NOT NULL DEFAULT 0,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `mod` VARCHAR(16) NOT NULL DEFAULT 'serbest',
                `cd_dahil` TINYINT(1) NOT NULL DEFAULT 0,
                `telefon_dahil` TINYINT(1) NOT NULL DEFAULT 1,
                `note` VARCHAR(300) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(128) NOT NULL DEFAULT '',
                `updated_at` DATETIME(6) NULL,
                `updated_by` VARCHAR(128) NOT NULL DEFAULT '',
                UNIQUE KEY `ux_usbpol_kapsam` (`facility_id`, `agent_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["121_usb_gecici_izinler"] = @"CREATE TABLE IF NOT EXISTS `usb_gecici_izinler` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `agent_id` VARCHAR(64) NOT NULL DEFAULT '',
                `machine_name` VARCHAR(128) NOT NULL DEFAULT '',
                `facility_id` INT NULL,
                `expires_at` DATETIME(6) NOT NULL,
                `reason` VARCHAR(300) NOT NULL DEFAULT '',
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(128) NOT NULL DEFAULT '',
                INDEX `ix_usbizin_agent` (`agent_id`),
                INDEX `ix_usbizin_bitis` (`expires_at`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
                ["104_talep_notlari"] = @"CREATE TABLE IF NOT EXISTS `talep_notlari` (
                `id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                `talep_id` INT NOT NULL,
                `created_at` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
                `created_by` VARCHAR(128) NOT NULL DEFAULT '',
                `note` TEXT NULL,
                `is_system` TINYINT(1) NOT NULL DEFAULT 0,
                INDEX `ix_tn_talep` (`talep_id`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4"
            };

                // Before the migration loop, two counts compare old device-group scope rows with
                // facility scope rows. The empty catch covers databases where either table does
                // not exist yet, for example before the migrations that create them have run; the
                // check then stays silent and startup continues.
                try
                {
                    var eskiKapsam = await db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS `Value` FROM `user_device_groups`").FirstOrDefaultAsync();
                    var oncekiTesisler = await db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS `Value` FROM `user_facilities`").FirstOrDefaultAsync();
                    var tesisler = oncekiTesisler;
                    // Example: 12 rows in user_device_groups and 0 in user_facilities print the
                    // banner with 12. Counts of 12 and 3, or 0 and 0, print nothing.
                    if (eskiKapsam > 0 && tesisler == 0)
                    {
                        Console.WriteLine("=======================================================================");
                        Console.WriteLine($"KRITIK: {eskiKapsam} eski kapsam kaydi (cihaz grubu) var ama hic TESIS");
                        Console.WriteLine("kapsami tanimli degil. Bu kullanicilar su anda TUM bilgisayarlari");
                        Console.WriteLine("goruyor. Panel > Tesisler'den tesisleri tanimlayip Kullanicilar");
                        Console.WriteLine("ekranindan erisim kapsamini yeniden verin.");
                        Console.WriteLine("=======================================================================");
                    }
                }
                catch { }

                // Migrations run in ordinal key order, not in the order they are written.
                // "031_scan_logs" is written after the 040 entry but runs between 030 and 032b,
                // and "050_agent_tags" runs before "050_agent_tags_created_by" because it is a
                // prefix of it. This works only because every key starts with a three-digit,
                // zero-padded number. Order also carries dependencies: the 063 to 065 permission
                // copies read sessions.manage rows before 066 deletes them.
                foreach (var (migrationId, sql) in pendingMigrations.OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    var alreadyApplied = await db.Database.ExecuteSqlRawAsync("SELECT COUNT(*) FROM `__schema_migrations` WHERE `migration_id` = {0}", migrationId);
                    // SqlQueryRaw<int> maps a scalar only from a column named Value, hence the
                    // alias. {0} is sent as a DbParameter, so the id is not spliced into the SQL
                    // text. FirstOrDefaultAsync yields 0 if no row comes back.
                    var exists = await db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS `Value` FROM `__schema_migrations` WHERE `migration_id` = {0}", migrationId).FirstOrDefaultAsync();
                    // Only ids with no recorded row go on. A recorded id is skipped without
                    // looking at its SQL, even if that SQL has changed since.
                    if (exists <= 0)
                    {
                        // When EnsureCreatedAsync created the schema on this start, every pending
                        // id is recorded without running its SQL, so the freshly created schema is
                        // treated as already current. INSERT IGNORE makes recording an id that is
                        // already present a no-op.
                        if (created)
                        {
                            await db.Database.ExecuteSqlRawAsync("INSERT IGNORE INTO `__schema_migrations` (`migration_id`) VALUES ({0})", migrationId);
                            continue;
                        }
                        // Each migration has its own try, so one failure never prevents the
                        // following keys from being attempted.
                        try
                        {
                            // The SQL runs first and the id is recorded only after it succeeds; a
                            // failure skips the recording and goes to the catch.
                            await db.Database.ExecuteSqlRawAsync(sql);
                            await db.Database.ExecuteSqlRawAsync("INSERT IGNORE INTO `__schema_migrations` (`migration_id`) VALUES ({0})", migrationId);
                        }
                        catch (Exception ex)
                        {
                            // A duplicate column is detected by message text, in the exception or
                            // its inner exception. Example: on an existing database,
                            // 135_spf_copy_phase adds copy_phase. Then 136_spf_copy_phase_onarim
                            // tries to add the same column, MySQL reports a duplicate column name,
                            // and 136 is recorded as applied with a console note.
                            var isDuplicate = ex.InnerException?.Message?.Contains("Duplicate column", StringComparison.OrdinalIgnoreCase) == true
                                           || ex.Message.Contains("Duplicate column", StringComparison.OrdinalIgnoreCase);
                            if (isDuplicate)
                            {
                                await db.Database.ExecuteSqlRawAsync("INSERT IGNORE INTO `__schema_migrations` (`migration_id`) VALUES ({0})", migrationId);
                                Console.WriteLine($"Migration {migrationId}: column already exists, marked as applied.");
                            }
                            else
                            {
                                // Any other failure is printed. Unless it matches one of the
                                // harmless patterns, the id stays unrecorded, and the same SQL is
                                // tried again on every start until it succeeds. Startup continues
                                // in every case.
                                Console.WriteLine($"Migration {migrationId} FAILED: {ex.Message}");
                                // The harmless patterns are matched against the outer message
                                // only. One is the text MySQL uses when a DROP names a column or
                                // key that is gone ("check that column/key exists"). The others
                                // are "can't have a default value", "Unknown column" and "already
                                // exists". A match records the id as applied.
                                var isHarmless = ex.Message.Contains("check that column/key exists", StringComparison.OrdinalIgnoreCase)
                                              || ex.Message.Contains("can't have a default value", StringComparison.OrdinalIgnoreCase)
                                              || ex.Message.Contains("Unknown column", StringComparison.OrdinalIgnoreCase)
                                              || ex.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase);
                                if (isHarmless)
                                {
                                    await db.Database.ExecuteSqlRawAsync("INSERT IGNORE INTO `__schema_migrations` (`migration_id`) VALUES ({0})", migrationId);
                                    Console.WriteLine($"Migration {migrationId}: marked as applied (harmless error).");
                                }
                            }
                        }
                    }
                }
            } // end migrations

            // Tek seferlik sir sifreleme gecisi
            try
            {
                // The secret encryption pass is tracked under its own id, which is not a key of
                // the migration dictionary, so the loop above never records it. This count alone
                // decides whether the pass runs.
                var sirGecisYapildi = await db.Database.SqlQueryRaw<int>(
                    "SELECT COUNT(*) AS `Value` FROM `__schema_migrations` WHERE `migration_id` = {0}",
                    "076_secrets_protected").FirstOrDefaultAsync();
                if (sirGecisYapildi == 0)
                {
                    // All scan credentials are loaded and tracked. Marking both columns as
                    // modified without changing their values forces SaveChangesAsync to write
                    // PasswordEncrypted and SnmpCommunity for every row.
                    var krediler = await db.ScanCredentials.ToListAsync();
                    foreach (var kt in krediler)
                    {
                        // Alanlar degismis isaretlenir; kaydedilirken sifreli yazilir
                        db.Entry(kt).Property(x => x.PasswordEncrypted).IsModified = true;
                        db.Entry(kt).Property(x => x.SnmpCommunity).IsModified = true;
                    }
                    // VMware targets get the same treatment, with Password and SnmpCommunity
                    // marked for writing.
                    var hedefler = await db.VmwareTargets.ToListAsync();
                    foreach (var pc in hedefler)
                    {
                        db.Entry(pc).Property(x => x.Password).IsModified = true;
                        db.Entry(pc).Property(x => x.SnmpCommunity).IsModified = true;
                    }
                    // Settings are picked by key name: any key containing Password, Secret or
                    // Token is loaded. Their values are encrypted explicitly below rather than by
                    // marking them modified.
                    var gizliAyarlar = await db.AppSettings
                        .Where(a => a.Key.Contains("Password") || a.Key.Contains("Secret") || a.Key.Contains("Token"))
                        .ToListAsync();
                    foreach (var to in gizliAyarlar)
                    {
                        // Empty values are skipped, and so are values SecretProtector.IsProtected
                        // already recognizes, so a value is never wrapped twice. Every other value
                        // is replaced by SecretProtector.Current.Protect output.
                        if (!string.IsNullOrEmpty(to.Value) && !SecretProtector.IsProtected(to.Value))
                            to.Value = SecretProtector.Current.Protect(to.Value);
                    }
                    // One SaveChangesAsync writes credentials, targets and settings together; the
                    // pass id is inserted only after it returns.
                    await db.SaveChangesAsync();
                    // If saving throws, the catch below prints the message and the id stays
                    // unrecorded, so the whole pass runs again on the next start.
                    await db.Database.ExecuteSqlRawAsync(
                        "INSERT IGNORE INTO `__schema_migrations` (`migration_id`) VALUES ({0})", "076_secrets_protected");
                    // The counts are of rows visited. They include every credential and every
                    // target, and every settings row matching the key filter, even those skipped
                    // as empty or already protected.
                    Console.WriteLine($"Sirlar sifrelendi: {krediler.Count} kimlik bilgisi, {hedefler.Count} VMware hedefi, {gizliAyarlar.Count} ayar.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Sir sifreleme gecisi basarisiz: " + ex.Message);
            }

            // Auth seed: roller ve varsayilan kullanici
            await AuthSeedService.SeedAsync(db);

            // Uzak ekran kare hizi siniri (ayar kayitliysa)
            try
            {
                // The setting is read without tracking. A missing row, a value that is not an
                // integer, or any database error leaves MeshBridgeHub's frame rate limit
                // untouched. Example: a stored "15" calls KareHiziSinirla(15), while "15fps" fails
                // int.TryParse and is ignored.
                var kayitliAyarlar = await db.AppSettings.AsNoTracking()
                    .FirstOrDefaultAsync(s => s.Key == "UzakEkranMaxFps");
                if (kayitliAyarlar != null && int.TryParse(kayitliAyarlar.Value, out int maksimumKareHizi))
                    MeshBridgeHub.KareHiziSinirla(maksimumKareHizi);
            }
            catch { }
        }

        // The Swagger document and UI are exposed only in the Development environment; other
        // environments serve neither.
        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }

        // GuvenlikBasliklari is inline middleware placed ahead of CORS, rate limiting and
        // authentication. It is therefore entered for every request, including requests those
        // later steps reject with 401, 403 or 429.
        app.Use(pre.GuvenlikBasliklari);

        // Order matters: UseCors must come BEFORE UseAuthentication/UseAuthorization
        app.UseCors("BlazorClient");

        // Yalniz HTTPS yayininda ve ayar acikken
        if (pre.httpsEnabled && pre.builder.Configuration.GetValue<bool>("Https:RedirectHttpToHttps"))
        {
            // UseHsts makes responses tell browsers to prefer HTTPS on later visits, and
            // UseHttpsRedirection redirects plain requests. Both need HTTPS to have survived the
            // certificate checks and Https:RedirectHttpToHttps to be true. Example: Https:Enabled
            // true, no certificate found, redirect flag true: httpsEnabled was reset to false, so
            // neither is added and the server keeps answering on HTTP.
            app.UseHsts();
            app.UseHttpsRedirection();
        }

        // The rate limiter sits before authentication, so a request over the login limit gets 429
        // before authentication and the controller run. WebApplication runs routing at the start
        // of the pipeline, so the endpoint's policy name is already known at this point.
        app.UseRateLimiter();

        // UseAuthentication fills HttpContext.User from the cookie. UseAuthorization then checks
        // the fallback or endpoint policy against that user and ends a failing request with a
        // challenge or 403, so the two must stay in this order.
        app.UseAuthentication();
        app.UseAuthorization();

        // Placed after authentication and authorization, so HttpContext.User is already set when
        // this middleware runs, and requests that failed authorization never reach it.
        app.UseMiddleware<UserActivityMiddleware>();

        // Controller endpoints are mapped here, so each one carries the global filters registered
        // earlier and, without its own authorization attributes, the fallback policy.
        app.MapControllers();

        // With long polling excluded, a client that can offer only long polling fails at
        // negotiation. The hub endpoint falls under the fallback policy like other endpoints
        // without authorization metadata.
        app.MapHub<MeshBridgeHub>("/hubs/meshbridge", options =>
        {
            // WebSocket ve SSE; LongPolling kapali
            options.Transports = HttpTransportType.WebSockets | HttpTransportType.ServerSentEvents;
        });

        // SQL komut gunlugunun acik olup olmadigi loglanir
        var logFactory = app.Services.GetRequiredService<ILoggerFactory>();
        // The logger is created for the same category pinned near the top of Main.
        // IsEnabled(Information) reflects the filters actually in effect after SeviyeSabitle and
        // configuration, and that result chooses the text logged next.
        var sqlLogger = logFactory.CreateLogger("Microsoft.EntityFrameworkCore.Database.Command");
        var sqlLogAcik = sqlLogger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information);
        // The log line reports ACIK with a growth warning when SQL command logging is active, and
        // kapali otherwise.
        app.Services.GetRequiredService<ILogger<Program>>().LogInformation(
            "[LOG] SQL gunlugu: {Durum}. Dosya dondurme NSSM ayarlarindan yapilir (AppRotateFiles/AppRotateBytes).",
            sqlLogAcik ? "ACIK (sunucu.log hizla buyur!)" : "kapali");
        // Called synchronously and not awaited, so the task returned by Main completes when this
        // call returns.
        SunucuBaslatma.Calistir(app, "Sunucu");
    }
}
