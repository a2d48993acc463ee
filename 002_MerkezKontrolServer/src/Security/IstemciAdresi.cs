using System.Net;
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Http;

namespace MerkezKontrol.Server.Security;

    /// <summary>
    /// Denetim defterine yazılacak GERÇEK istemci adresi.
    /// Aynı makineden gelen isteklerde istemci adresi bu başlıkla bildirilebilir;
    /// defter de onu alır. Sahte olmasın diye başlık yalnız yerel kaynaktan
    /// dikkate alınır.
    /// </summary>
    public static class IstemciAdresi
    {
        public const string BaslikAdi = "X-Istemci-Adresi";

        /// <summary>İstek aynı makineden mi geliyor (loopback ya da yerel arayüz adresi).</summary>
        public static bool YerelMakineden(HttpContext ctx)
        {
            var ip = ctx.Connection.RemoteIpAddress;
            if (ip == null) return false;
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            return IPAddress.IsLoopback(ip) || YerelAdresler.Contains(ip.ToString());
        }

        /// <summary>
        /// Built independently of DahiliApiAnahtari, so both classes read interfaces separately,
        /// each once per process.
        /// </summary>
        private static readonly HashSet<string> YerelAdresler = YerelAdresleriTopla();

        private static HashSet<string> YerelAdresleriTopla()
        {
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                        s.Add(ua.Address.ToString());
            }
            catch { /* arayüz toplanamazsa yalnız loopback yerel sayılır */ }
            return s;
        }

        public static string Coz(HttpContext ctx)
        {
            // Uzak bağlantıda başlık yok sayılır; doğrudan bağlantı adresi kullanılır.
            var dogrudan = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
            // A remote client could forge the header, so it is honoured only when the connection
            // itself is local.
            if (!YerelMakineden(ctx)) return dogrudan;

            var baslik = ctx.Request.Headers[BaslikAdi].ToString().Trim();
            // 45 characters is the longest textual IPv6 form, so longer values cannot be an
            // address.
            if (baslik.Length == 0 || baslik.Length > 45) return dogrudan;
            // Yalnız geçerli bir IP kabul edilir; başlıkla deftere keyfi metin yazdırılamaz.
            return IPAddress.TryParse(baslik, out var ip) ? ip.ToString() : dogrudan;
        }
    }
