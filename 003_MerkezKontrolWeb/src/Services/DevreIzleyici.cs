using Microsoft.AspNetCore.Components.Server.Circuits;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// Devrenin servis kapsamını devreden gelen her etkinlik boyunca <see cref="Gecerli"/> ile
/// erişilebilir kılar; HttpClient zincirindeki <see cref="YetkiMesajiHandler"/> devrenin
/// oturumunu ve yetki eksiklerini buradan bulur.
/// </summary>
public sealed class DevreIzleyici : CircuitHandler
{
    private static readonly AsyncLocal<IServiceProvider?> _gecerli = new();
    private readonly IServiceProvider _servisler;

    public DevreIzleyici(IServiceProvider servisler) => _servisler = servisler;

    public static IServiceProvider? Gecerli => _gecerli.Value;

    public override Func<CircuitInboundActivityContext, Task> CreateInboundActivityHandler(
        Func<CircuitInboundActivityContext, Task> next) => baglam =>
    {
        _gecerli.Value = _servisler;
        return next(baglam);
    };
}
