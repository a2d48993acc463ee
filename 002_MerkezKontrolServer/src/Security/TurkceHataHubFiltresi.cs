using Microsoft.AspNetCore.SignalR;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Server.Security;

// Hub metodlarindan yakalanmayan hatalarin istemciye gidis noktasi buradadir: ham .NET hatasi
// yerine HataCevirici'den gecirilmis mesaj.
//
// Filtrenin kapsami: yalnizca Hub metotlarinin firlattigi istisnalar.
public sealed class TurkceHataHubFiltresi : IHubFilter
{
    private readonly ILogger<TurkceHataHubFiltresi> _logger;

    public TurkceHataHubFiltresi(ILogger<TurkceHataHubFiltresi> logger)
    {
        _logger = logger;
    }

    public async ValueTask<object?> InvokeMethodAsync(
        HubInvocationContext ctx, Func<HubInvocationContext, ValueTask<object?>> next)
    {
        try
        {
            return await next(ctx);
        }
        catch (HubException)
        {
            // Zaten gecirilmis; dokunma.
            throw;
        }
        catch (Exception ex)
        {
            // Baglanti kapanmissa iptal oldugu gibi iletilir.
            if (ex is OperationCanceledException && ctx.Context.ConnectionAborted.IsCancellationRequested)
                throw;

            // Ozgun hata sunucu loguna gider; ajan/operator TR bir mesaj alir.
            var kullanici = ctx.Context.User?.Identity?.Name ?? "(ajan/kimliksiz)";
            // Cancellation that is not caused by a closed connection is logged and translated like
            // any other error.
            _logger.LogError(ex, "[HUB] {Metot} hata verdi (Kullanici={Kullanici} Conn={Conn})",
                ctx.HubMethodName, kullanici, ctx.Context.ConnectionId);

            // Only the translated text reaches the client. The exception type and stack stay in
            // the server log.
            throw new HubException(HataCevirici.Turkce(ex));
        }
    }
}
