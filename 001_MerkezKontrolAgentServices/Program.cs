using MerkezKontrol.Agent;
using MerkezKontrol.Agent.Services;
using MerkezKontrol.Agent.Services.UygulamaEngel;

// Ajan kendini "--uygulama-engellendi/--uygulama-kapatildi" ile kullanıcı oturumunda bildirim penceresi için başlatır.
if (args.Any(a => a.StartsWith("--uygulama-", StringComparison.OrdinalIgnoreCase)))
{
    UygulamaEngelMesaji.Goster(args);
    return;
}

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
// Windows'ta servis olarak çalışır; konsolda (ve Mono'da) sıradan süreçtir.
builder.Services.AddWindowsService(o => o.ServiceName = "MerkezKontrol Agent");
builder.Logging.AddProvider(new DosyaGunlukcuSaglayici("MerkezKontrol.Agent.log"));
AgentTlsPolicy.Configure(builder.Configuration);

builder.Services.AddSingleton<HardwareInventoryService>();
builder.Services.AddSingleton<FileManagerService>();
builder.Services.AddSingleton<DefenderService>();
builder.Services.AddSingleton<DosyaDagitimAlici>();
builder.Services.AddSingleton<WindowsUpdateService>();
builder.Services.AddSingleton<AgentHubClient>();
builder.Services.AddSingleton<SelfServiceTrayService>();
builder.Services.AddHostedService<Worker>();

await builder.Build().RunAsync();
