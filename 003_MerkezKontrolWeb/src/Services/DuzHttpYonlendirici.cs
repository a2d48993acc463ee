using System.Buffers;
using System.Text;
using Microsoft.AspNetCore.Connections;

namespace MerkezKontrol.Web.Services;

/// <summary>
/// TLS ucuna düz HTTP ile gelen isteği yakalar ve aynı adresin https:// karşılığına 308 ile
/// yönlendirir. TLS el sıkışması (ilk bayt 0x16) olduğu gibi sonraki katmana geçer.
/// </summary>
public static class DuzHttpYonlendirici
{
    private const int EnFazlaBaslik = 8 * 1024;

    public static ConnectionDelegate Ara(ConnectionDelegate next) => async baglanti =>
    {
        var giris = baglanti.Transport.Input;
        var okunan = await giris.ReadAsync(baglanti.ConnectionClosed);
        var tampon = okunan.Buffer;
        if (tampon.IsEmpty || tampon.FirstSpan[0] == 0x16)
        {
            // Hiçbir bayt tüketilmez; TLS katmanı aynı veriyi baştan okur.
            giris.AdvanceTo(tampon.Start);
            await next(baglanti);
            return;
        }

        // Başlıkların sonu (boş satır) gelene kadar okunur.
        while (!okunan.IsCompleted && tampon.Length < EnFazlaBaslik
               && !Encoding.ASCII.GetString(tampon.ToArray()).Contains("\r\n\r\n"))
        {
            giris.AdvanceTo(tampon.Start, tampon.End);
            okunan = await giris.ReadAsync(baglanti.ConnectionClosed);
            tampon = okunan.Buffer;
        }
        var metin = Encoding.ASCII.GetString(tampon.Slice(0, Math.Min(tampon.Length, EnFazlaBaslik)).ToArray());
        giris.AdvanceTo(tampon.End);

        var satirlar = metin.Split("\r\n");
        var yol = satirlar[0].Split(' ') is { Length: >= 2 } parca && parca[1].StartsWith('/') ? parca[1] : "/";
        var host = satirlar.Skip(1).FirstOrDefault(s => s.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))?[5..].Trim();
        var cevap = string.IsNullOrEmpty(host)
            ? "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
            : $"HTTP/1.1 308 Permanent Redirect\r\nLocation: https://{host}{yol}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
        await baglanti.Transport.Output.WriteAsync(Encoding.ASCII.GetBytes(cevap));
        await baglanti.Transport.Output.CompleteAsync();
    };
}
