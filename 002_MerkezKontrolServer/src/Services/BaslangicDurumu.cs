using System.Security.Cryptography.X509Certificates;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Security;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Services;

/// <summary>Program.Main'in başlangıç durumu ve servis seçenekleri.</summary>
internal sealed class BaslangicDurumu
{
    public WebApplicationBuilder builder = null!;
    public YayinAyari yayinAyari = null!;
    public bool httpsEnabled;
    public string? connectionString;
    public ServerVersion serverVersion = null!;

    public void VeritabaniSecenekleri(IServiceProvider sp, DbContextOptionsBuilder o)
        => o.UseMySql(connectionString, serverVersion);

    /// <summary>Oturum çerezi (varsayılanlar HTTP'de de çalışır); API, giriş sayfasına yönlendirmek yerine 401/403 döner.</summary>
    public void CerezSecenekleri(CookieAuthenticationOptions o)
    {
        o.Events.OnRedirectToLogin = c => { c.Response.StatusCode = StatusCodes.Status401Unauthorized; return Task.CompletedTask; };
        o.Events.OnRedirectToAccessDenied = c => { c.Response.StatusCode = StatusCodes.Status403Forbidden; return Task.CompletedTask; };
    }

    public void HubSecenekleri(HubOptions o)
    {
        // Ekran kareleri ve 64 KB'lık dosya parçaları varsayılan 32 KB sınırını aşar.
        o.MaximumReceiveMessageSize = 16 * 1024 * 1024;
        o.AddFilter<TurkceHataHubFiltresi>();
        o.AddFilter<KapsamHubFiltresi>();
        o.AddFilter<IslemLogHubFiltresi>();
        o.AddFilter<DemoHubFiltresi>();
    }

    public RequestDelegate GuvenlikBasliklari(RequestDelegate next) => ctx =>
    {
        foreach (var (baslik, deger) in MerkezKontrol.Shared.GuvenlikBasliklari.Hepsi(httpsEnabled, false))
            ctx.Response.Headers[baslik] = deger;
        return next(ctx);
    };

    public void SeviyeSabitle(string kategori, LogLevel seviye) => builder.Logging.AddFilter(kategori, seviye);

    /// <summary>Panelin (Blazor) tarayıcıdan doğrudan çağrıları: yalnız ayarlardaki panel adresi.</summary>
    public void CorsSecenekleri(CorsOptions o) => o.AddPolicy("BlazorClient", p => p
        .WithOrigins(new[] { builder.Configuration["Panel:Url"], builder.Configuration["Deployment:PanelUrl"] }
            .Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a!.TrimEnd('/')).ToArray())
        .AllowAnyHeader().AllowAnyMethod().AllowCredentials());
}

/// <summary>HTTP.sys yayınının seçenekleri (yalnız Windows).</summary>
internal sealed class HttpSysDurumu
{
    public BaslangicDurumu kurulum = null!;
    public X509Certificate2? httpSysSertifika;

    public void SecenekleriUygula(HttpSysOptions o)
    {
        foreach (var onek in kurulum.yayinAyari.UrlOnekleri(httpSysSertifika != null))
            o.UrlPrefixes.Add(onek);
    }
}
