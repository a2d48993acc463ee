/*
 * Reads the "Yayin" configuration into a host name and ports and builds the listen URL prefixes
 * from them. Oku normalises the host, and UrlOnekleri emits an http prefix and optionally an https
 * one.
 */
using Microsoft.Extensions.Configuration;

namespace MerkezKontrol.Server.Services;

/// <summary>
/// "Yayın" ayarının azaltılmış hali — yalnızca adresleri kurmak için.
/// </summary>
public sealed class YayinAyari
{
    public bool HttpSys { get; private init; }
    public string AlanAdi { get; private init; } = "";
    public int HttpPort { get; private init; } = 80;
    public int HttpsPort { get; private init; } = 443;

    public static YayinAyari Oku(IConfiguration c)
    {
        var alan = (c["Yayin:AlanAdi"] ?? "").Trim().ToLowerInvariant();
        alan = alan.Replace("https://", "").Replace("http://", "").TrimEnd('/');
        if (alan.Contains(':')) alan = alan[..alan.IndexOf(':')];
        return new YayinAyari
        {
            HttpSys = string.Equals(c["Yayin:Mod"], "HttpSys", StringComparison.OrdinalIgnoreCase) && alan.Length > 0,
            AlanAdi = alan,
            HttpPort = c.GetValue("Yayin:HttpPort", 80),
            HttpsPort = c.GetValue("Yayin:HttpsPort", 443),
        };
    }

    public IEnumerable<string> UrlOnekleri(bool https)
    {
        yield return $"http://{AlanAdi}:{HttpPort}/";
        if (https) yield return $"https://{AlanAdi}:{HttpsPort}/";
    }
}
