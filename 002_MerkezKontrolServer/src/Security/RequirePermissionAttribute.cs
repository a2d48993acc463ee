using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using MerkezKontrol.Server.Services;

namespace MerkezKontrol.Server.Security;

/// <summary>
/// Controller/actiona yetki zorunluluğu ekler. Oturumdaki kullanıcının,
/// istenen yetkilerden en az birine sahip olması gerekir; aksi 403.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class RequirePermissionAttribute : Attribute, IAsyncAuthorizationFilter
{
    private readonly string[] _permissions;

    public RequirePermissionAttribute(params string[] permissions)
    {
        _permissions = permissions;
    }

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        // AllowAnonymous metadata'sı varsa atla
        var metadata = context.ActionDescriptor.EndpointMetadata;
        // AllowAnonymous anywhere in the endpoint metadata bypasses every permission check,
        // including the action-level one.
        if (metadata.OfType<AllowAnonymousAttribute>().Any()) return;

        // Controller-level ya da action-level RequirePermission varsa, hangisi daha spesifikse onu kullan
        var requireAttrs = metadata.OfType<RequirePermissionAttribute>().ToList();
        // Action-level olan controller-level'i override eder (last wins)
        var actionLevel = requireAttrs.LastOrDefault();
        // When several instances apply, only the one last in the metadata enforces. The others
        // return without setting a result. The comparison is by reference.
        if (actionLevel != null && actionLevel != this)
        {
            // Bu instance action-level değil — atla, action-level filtre devrede
            return;
        }

        var user = context.HttpContext.User;
        var username = user?.Identity?.IsAuthenticated == true ? user.Identity.Name : null;

        // A missing session returns 401. An authenticated user lacking every listed permission
        // returns 403.
        if (string.IsNullOrEmpty(username))
        {
            context.Result = new UnauthorizedObjectResult(new { message = "Oturum açmanız gerekiyor." });
            return;
        }

        var permissions = context.HttpContext.RequestServices.GetRequiredService<PermissionService>();
        // Any single permission is enough. An empty list always ends in 403 for an authenticated
        // user.
        foreach (var perm in _permissions)
        {
            if (await permissions.HasPermissionAsync(username, perm))
                return; // en az biri karşılandı
        }

        var logger = context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Yetki");
        logger.LogWarning("[AUTH] Yetkisiz istek reddedildi: {Path} Yetki={Perm} Kullanıcı={User} IP={Ip}",
            context.HttpContext.Request.Path, string.Join("/", _permissions), username,
            context.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "?");

        // For ("a", "b") the message lists "a ya da b". The raw array is also returned for
        // clients.
        var reqList = string.Join(" ya da ", _permissions);
        context.Result = new ObjectResult(new
        {
            message = $"Bu işlem için yetkiniz yok. Gereken yetki: {reqList}",
            requiredPermissions = _permissions
        })
        { StatusCode = StatusCodes.Status403Forbidden };
    }
}
