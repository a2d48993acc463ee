using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using MerkezKontrol.Shared;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Agent heartbeat'te gönderilecek IP/MAC icin kullanılabilir bir fiziksel ağ kartı seçer.
/// Loopback kartlar elenir; kalan kartlardan aday kümesi oluşturulur ve seçim
/// <see cref="MerkezKontrol.Shared.AgAdresi.Sec"/> ile yapılır.
/// </summary>
internal static class AgKartiSecici
{
    /// <summary>Seçilen ağ kartını döner; seçilemezse null.</summary>
    public static NetworkInterface? Kart()
    {
        // Any failure while reading the cards yields null, so Ip and Mac report "N/A" instead of
        // throwing.
        try
        {
            List<NetworkInterface> kartlar = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToList();

            List<AgAdresi.Aday> adaylar = kartlar
                .Select(n => new AgAdresi.Aday(
                    n.Name,
                    n.Description,
                    Ipv4(n),
                    n.GetPhysicalAddress().ToString(),
                    AgGecidiVar(n),
                    n.OperationalStatus == OperationalStatus.Up))
                .ToList();

            AgAdresi.Aday? secilen = AgAdresi.Sec(adaylar);
            if (secilen is null) return null;

            // The index maps back to a card only because adaylar is built from kartlar in the same
            // order, one entry per card. Filtering or reordering either list breaks this.
            int idx = adaylar.IndexOf(secilen);
            return idx >= 0 ? kartlar[idx] : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Heartbeat'te gönderilecek IP. Seçilen kartın IPv4 adresi kullanılabilir
    /// değilse "N/A" gönderilir.</summary>
    public static string Ip()
    {
        // Ip and Mac each call Kart separately, so a change between the calls can give them
        // different cards.
        NetworkInterface? k = Kart();
        string raw = k is null ? "" : Ipv4(k);
        return AgAdresi.KullanilabilirMi(raw) ? raw : "N/A";
    }

    /// <summary>Heartbeat'te gönderilecek fiziksel MAC (ağ kartı). IP ile aynı arayuzden.</summary>
    public static string Mac()
    {
        string? raw = Kart()?.GetPhysicalAddress().ToString();
        return string.IsNullOrWhiteSpace(raw) ? "N/A" : raw;
    }

    private static string Ipv4(NetworkInterface n)
    {
        try
        {
            // Only the first IPv4 address counts. An empty string means none was found or reading
            // failed.
            return n.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                ?.Address.ToString() ?? "";
        }
        catch { return ""; }
    }

    private static bool AgGecidiVar(NetworkInterface n)
    {
        try
        {
            return n.GetIPProperties().GatewayAddresses
                .Any(g => g.Address is not null && g.Address.AddressFamily == AddressFamily.InterNetwork
                          && !g.Address.Equals(IPAddress.Any));
        }
        catch { return false; }
    }
}
