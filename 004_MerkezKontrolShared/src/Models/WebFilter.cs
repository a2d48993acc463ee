using System.Text.RegularExpressions;

namespace MerkezKontrol.Shared.Models;

/// <summary>Web engel ilkesi — sunucu → ajan.</summary>
public sealed class WebFilterPolicy
{
    public string Version { get; set; } = "";
    /// <summary>Engellenecek adres/desen kalemleri (host, host/yol, joker biçimleri).</summary>
    public List<string> Block { get; set; } = [];
    /// <summary>İzin verilen adresler.</summary>
    public List<string> Allow { get; set; } = [];
}

/// <summary>Politika kalemlerini tarayıcı ve DNS filtre şablonlarına çevirir.</summary>
public sealed class WebFilterPattern
{
    public string Host { get; private init; } = "";
    public string Path { get; private init; } = ""; // örn. "/oyna" — host sonrası
    public string Original { get; private init; } = "";
    public WebFilterPatternKind Kind { get; private init; }

    /// <summary>
    /// Girdiyi çözer: şema ve portu atar, yolu ayırır; düz alan adı, yol içeren adres ve joker alan adı biçimlerini tanır,
    /// çok genel veya geçersiz desenleri hata mesajıyla reddeder.
    /// </summary>
    public static bool TryParse(string input, out WebFilterPattern? pattern, out string error)
    {
        pattern = null;
        error = "";
        // Null input is treated as empty, and lower-casing here makes every later comparison and
        // the stored Host case-insensitive.
        var s = (input ?? "").Trim().ToLowerInvariant();
        if (s.Length == 0) { error = "Boş adres"; return false; }

        // Şema atla
        foreach (var p in new[] { "*://", "http://", "https://" })
            if (s.StartsWith(p)) { s = s[p.Length..]; break; }

        // Yolu ayır
        int slash = s.IndexOf('/');
        // Splitting at the first slash keeps the leading slash on the path, so "site.com/oyna/"
        // gives host "site.com" and path "/oyna/".
        string host = slash >= 0 ? s[..slash] : s;
        string path = slash >= 0 ? s[slash..] : "";

        // Port
        int colon = host.IndexOf(':');
        // The port is cut after the path split, so a colon inside the path is never mistaken for a
        // port.
        if (colon >= 0) host = host[..colon];

        // Yol desenini temizle ("/*" → "", "/oyna*" → "/oyna")
        path = path.TrimEnd('*');
        // A bare "/" means the whole site, so such an entry becomes a Domain rather than a Url;
        // "/oyna*" ends up as "/oyna".
        if (path == "/") path = "";
        path = path.TrimEnd('/');
        if (path.Contains('*')) { error = "Yol içinde joker (*) desteklenmez"; return false; }

        // Baş/son noktalarını temizle
        host = host.Trim('.');
        if (host.Length == 0) { error = "Alan adı yok"; return false; }
        // Only letters, digits, hyphen, dot and asterisk pass, so an underscore or any non-ASCII
        // host is rejected here.
        if (!HostChars.IsMatch(host)) { error = "Alan adında geçersiz karakter"; return false; }

        // Baştaki "*." önekini at
        string rest = host.StartsWith("*.") ? host[2..] : host;

        if (rest.Contains('*'))
        {
            // Counts only the literal characters: "*ab*.com" leaves "abcom" (5) and passes, while
            // "*a*" leaves "a" and is rejected.
            if (rest.Replace("*", "").Replace(".", "").Length < MinWildcardLen)
            { error = "Joker desen çok genel (en az 3 harf gerekir)"; return false; }

            // Yalnız com/tr gibi parçalardan oluşmasın
            if (rest.Split(['*', '.'], StringSplitOptions.RemoveEmptyEntries)
                    .All(f => TooGeneric.Contains(f)))
            { error = "Joker desen çok genel (sadece com/net/local gibi ekler içeriyor)"; return false; }

            // Four asterisks are allowed and a fifth is refused; a leading "*." has already been
            // removed, so it does not count.
            if (rest.Count(c => c == '*') > MaxWildcards)
            { error = $"En fazla {MaxWildcards} joker (*) kullanılabilir"; return false; }

            // Wildcard + yol birlikte anlamsız
            if (path.Length > 0)
            { error = "Joker (*) içeren alan adıyla yol birlikte kullanılamaz"; return false; }

            // Host keeps its inner asterisks for MatchesHost, while Original keeps the untouched
            // input with its original casing.
            pattern = new WebFilterPattern { Kind = WebFilterPatternKind.HostWildcard, Host = rest, Original = input!.Trim() };
            return true;
        }

        // Düz alan adı — nokta içermeli ve tek başına bir uzantı olmamalı
        if (!rest.Contains('.'))
        { error = "Alan adı geçersiz (örn. site.com). Anahtar kelime için *kelime* yazın"; return false; }
        // Also stops second-level suffixes such as "com.tr", which would otherwise pass the dot
        // check.
        if (TooGeneric.Contains(rest))
        { error = "Alan adı çok genel (bir uzantının tamamı engellenemez)"; return false; }

        pattern = new WebFilterPattern
        {
            Kind = path.Length > 0 ? WebFilterPatternKind.Url : WebFilterPatternKind.Domain,
            Host = rest, Path = path, Original = input!.Trim(),
        };
        return true;
    }

    /// <summary>DNS: alan adı ve joker alan adı kalemleri (yol içeren kalemler DNS'te uygulanmaz).</summary>
    public bool AppliesToDns => Kind is WebFilterPatternKind.Domain or WebFilterPatternKind.HostWildcard;

    /// <summary>
    /// qname is compared ordinally and is not lower-cased here, so callers must pass it in lower
    /// case. Domain also matches subdomains: "site.com" matches "a.site.com" but not "badsite.com".
    /// </summary>
    public bool MatchesHost(string qname) => Kind switch
    {
        WebFilterPatternKind.Domain => qname == Host || qname.EndsWith("." + Host, StringComparison.Ordinal),
        WebFilterPatternKind.HostWildcard => (_hostRegex ??= new Regex(
            "^" + Regex.Escape(Host).Replace(@"\*", ".*") + "$",
            RegexOptions.CultureInvariant
#if NET7_0_OR_GREATER
            | RegexOptions.NonBacktracking
#endif
            )).IsMatch(qname),
        _ => false,
    };

    /// <summary>Tarayıcı tarafı: Domain ve Url kalemleri.</summary>
    public bool AppliesToBrowser => Kind is WebFilterPatternKind.Domain or WebFilterPatternKind.Url;

    /// <summary>Chromium filtre deseni.</summary>
    public string ToChromiumFilter() => Host + Path;

    public string ToFirefoxFilter() => Kind == WebFilterPatternKind.Url ? "*://" + Host + Path + "*" : "*://*." + Host + "/*";

    /// <summary>
    /// Built lazily on the first DNS match and then reused; the instance cannot change after
    /// parsing.
    /// </summary>
    private Regex? _hostRegex;
    private static readonly Regex HostChars = new(@"^[a-z0-9\-\.\*]+$", RegexOptions.Compiled);
    private static readonly HashSet<string> TooGeneric = new(StringComparer.Ordinal)
    {
        "com", "net", "org", "info", "biz", "edu", "gov", "mil", "int", "io", "co", "tr", "eu", "local", "lan", "www", "http", "https", "html", "php",
        "site", "web", "com.tr", "net.tr", "org.tr", "gov.tr", "edu.tr", "k12.tr", "bel.tr", "gen.tr", "biz.tr", "info.tr", "tsk.tr", "pol.tr",
    };
    private const int MinWildcardLen = 3;
    private const int MaxWildcards = 4;
}
