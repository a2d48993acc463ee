/*
 * Records when a signed-in user was last active by writing the current UTC time to their AppUsers
 * row, then passes the request on; a process-wide map of last write times limits each user to one
 * write per five-minute window.
 */
using System.Collections.Concurrent;
using MerkezKontrol.Server.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace MerkezKontrol.Server.Middleware;

public sealed class UserActivityMiddleware
{
    private readonly RequestDelegate _next;

    public UserActivityMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// Shared by all requests and keyed by user name, ignoring case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> _lastWrite = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan ThrottleWindow = TimeSpan.FromMinutes(5);

    /// <summary>Oturumlu kullanıcının son etkinlik zamanını (last_login_at) en çok 5 dakikada bir yazar.</summary>
    public async Task InvokeAsync(HttpContext context, IDbContextFactory<MerkezKontrolDbContext> dbFactory)
    {
        var kullanici = context.User.Identity?.IsAuthenticated == true ? context.User.Identity.Name : null;
        var simdi = DateTimeOffset.UtcNow;
        // Writes only when no earlier time is known or more than five minutes have passed: after a
        // write at 10:00, a request at 10:04 is skipped and one at 10:06 writes.
        if (!string.IsNullOrEmpty(kullanici) && (!_lastWrite.TryGetValue(kullanici, out var son) || simdi - son > ThrottleWindow))
        {
            // The time is stored before the update runs, so a failed write is not tried again
            // until the window has passed.
            _lastWrite[kullanici] = simdi;
            try
            {
                await using var db = await dbFactory.CreateDbContextAsync(context.RequestAborted);
                await db.AppUsers.Where(u => u.Username == kullanici)
                    .ExecuteUpdateAsync(s => s.SetProperty(u => u.LastLoginAt, simdi), context.RequestAborted);
            }
            catch { /* etkinlik kaydı isteği bozmasın */ }
        }
        await _next(context);
    }
}
