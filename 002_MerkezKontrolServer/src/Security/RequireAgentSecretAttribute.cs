/*
 * Authorizes agent-to-server calls on marked controllers or actions. Signed-in users pass
 * untouched; any other caller must send an X-Agent-Secret header that AjanAnahtarServisi accepts
 * against the database, or it gets 401.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using MerkezKontrol.Server.Data;
using MerkezKontrol.Server.Services;

namespace MerkezKontrol.Server.Security;

/// <summary>Controller/metot düzeyinde ajan anahtarı (<c>X-Agent-Secret</c>) zorunluluğu — ajan-sunucu trafiği.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class RequireAgentSecretAttribute : Attribute, IAsyncAuthorizationFilter
{
    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        // Oturum açmış çağrılar (ör. personel girişi) ajan anahtarıyla doğrulanmaz.
        if (context.HttpContext.User?.Identity?.IsAuthenticated == true) return;

        // A missing header yields an empty string, which goes straight to rejection with no
        // database call.
        var gelen = context.HttpContext.Request.Headers["X-Agent-Secret"].ToString();
        if (!string.IsNullOrEmpty(gelen))
        {
            var dbFactory = context.HttpContext.RequestServices.GetRequiredService<IDbContextFactory<MerkezKontrolDbContext>>();
            // A context is created from the request's services for each call and disposed when the
            // method returns.
            await using var db = await dbFactory.CreateDbContextAsync();
            var (gecerli, _) = await AjanAnahtarServisi.DogrulaAsync(db, gelen, context.HttpContext.RequestAborted);
            // Returning without setting Result lets the request continue; the second value of the
            // tuple is not used here.
            if (gecerli) return;
        }

        var logger = context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Yetki");
        logger.LogWarning("[AUTH] Ajan anahtarı olmadan erişim denemesi: {Path} IP={Ip}",
            context.HttpContext.Request.Path, context.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "?");

        context.Result = new UnauthorizedObjectResult(new { message = "Ajan kimliği doğrulanamadı." });
    }
}
