using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;

namespace MerkezKontrol.Server.Middleware;

public sealed class UserActivityMiddleware
{
    private readonly RequestDelegate _next;

    public UserActivityMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    private static readonly ConcurrentDictionary<string, DateTimeOffset> _lastWrite = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan ThrottleWindow = TimeSpan.FromMinutes(5);
}
