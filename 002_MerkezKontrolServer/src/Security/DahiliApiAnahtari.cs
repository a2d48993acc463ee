using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace MerkezKontrol.Server.Security;

    /// <summary>
    /// Static, so the key and local address set live for the process; every restart issues a new
    /// key and earlier holders are rejected.
    /// </summary>
    public static class DahiliApiAnahtari
    {
        /// <summary>
        /// Makinenin kendi arayüz adresleri. Loopback ile birlikte "yerel kaynak"
        /// sayılır; ama yerel kaynak tek başına yetmez, anahtar da doğru olmalıdır.
        /// </summary>
        private static readonly HashSet<string> YerelAdresler = YerelAdresleriTopla();

        public const string BaslikAdi = "X-Internal-Key";

        private static HashSet<string> YerelAdresleriTopla()
        {
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Interfaces are read once at first use; addresses added later are not counted as
                // local until restart.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                        s.Add(ua.Address.ToString());
            }
            catch { /* arayüz toplanamazsa yalnız loopback kalır */ }
            return s;
        }

        /// <summary>Her açılışta yeniden üretilen 32 baytlık rastgele anahtar (onaltılık).</summary>
        public static string Deger { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

        /// <summary>
        /// Bu istek dahili mi? Kaynak loopback ya da yerel arayüzlerden biri
        /// olmalı VE başlıkta doğru anahtar gönderilmiş olmalı. Anahtar sabit
        /// zamanlı karşılaştırılır.
        /// </summary>
        public static bool Gecerli(HttpContext ctx)
        {
            var ip = ctx.Connection.RemoteIpAddress;
            if (ip == null) return false;
            // Without this, a dual-stack listener reports IPv4 clients as ::ffff:a.b.c.d, which
            // neither the loopback test nor the string set would match.
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (!IPAddress.IsLoopback(ip) && !YerelAdresler.Contains(ip.ToString())) return false;

            var verilen = ctx.Request.Headers[BaslikAdi].ToString();
            // An empty header is refused before comparison so no request passes on a blank value.
            if (string.IsNullOrEmpty(verilen)) return false;
            // FixedTimeEquals returns false at once when lengths differ, so only the key's length,
            // not its content, can leak through timing.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(verilen), Encoding.UTF8.GetBytes(Deger));
        }
    }
