/*
 * Builds a deduplicated list of installed programs, sorted by name, from the Uninstall keys of the
 * registry and then fills gaps from the WMI class Win32_InstalledWin32Program. The keys are read
 * under the local machine, the current user and each loaded user profile. IsAlreadyInstalled picks
 * a check by detection type. Name and product-code checks rebuild the list on every call, then
 * match names with MatchByName and versions with CompareVersion. File and registry checks look at
 * the disk or HKLM directly. Apart from the fixed noise-word set used for keyword scoring, nothing
 * is kept between calls.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Windows Registry'den yuklu yazilimlari listeler.
/// Oncelikle registry taranir; WMI yalnizca yedek olarak kullanilir.
/// </summary>
public sealed class InstalledSoftwareListService
{
    /// <summary>
    /// Words removed from a search name before keyword scoring, compared case-insensitively, so a
    /// query such as "Foo Setup x64" is scored on "Foo" alone.
    /// </summary>
    private static readonly HashSet<string> NoiseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "windows", "win", "x64", "x86", "x32", "64bit", "32bit", "amd64",
        "setup", "install", "installer", "update", "upgrade", "client", "server",
        "tool", "app", "application", "portable", "latest", "new", "version",
        "pro", "enterprise", "standard"
    };

    /// <summary>
    /// Windows Registry'den yuklu uygulamalari listele.
    /// HKLM ve HKCU taranip dedup yapilir.
    /// </summary>
    public List<InstalledAppInfo> GetInstalledApps()
    {
        // Keyed by display name with the default ordinal comparer, so names that differ only in
        // case stay as separate entries, and the first source to supply a name wins.
        var apps = new Dictionary<string, InstalledAppInfo>();
        // The WOW6432Node path holds entries written by 32-bit installers on 64-bit Windows, and
        // both paths are read under every hive.
        var uninstallPaths = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };
        var hives = new List<RegistryKey>
        {
            Registry.LocalMachine,
            Registry.CurrentUser
        };

        // Kullanici bazli kurulumlar icin HKEY_USERS altindan tum kullanicilari tara
        // HKEY_CURRENT_USER yalnizca SYSTEM hesabinda calisan agent'lar icin anlamsiz.
        try
        {
            using var usersKey = Registry.Users;
            // Each HKEY_USERS subkey is added as an extra hive, except names ending in _Classes
            // and the .DEFAULT profile.
            foreach (var sid in usersKey.GetSubKeyNames())
            {
                if (sid.EndsWith("_Classes") || sid == ".DEFAULT") continue;
                try
                {
                    // A user key that cannot be opened is skipped, and the fixed hives and the
                    // other users are still scanned.
                    var userKey = usersKey.OpenSubKey(sid);
                    if (userKey != null)
                        hives.Add(userKey);
                }
                catch { }
            }
        }
        catch { }

        // Hive order decides which entry wins for a duplicate name: HKLM first, then HKCU, then
        // each user in HKEY_USERS order. Within a hive, the native path comes before WOW6432Node.
        foreach (var hive in hives)
        {
            foreach (var path in uninstallPaths)
            {
                // Exceptions are swallowed separately per path and per subkey, so one unreadable
                // key only loses its own entries.
                try
                {
                    using var key = hive.OpenSubKey(path);
                    if (key == null) continue;

                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        try
                        {
                            using var subKey = key.OpenSubKey(subKeyName);
                            if (subKey == null) continue;

                            var displayName = subKey.GetValue("DisplayName")?.ToString();
                            if (string.IsNullOrWhiteSpace(displayName)) continue;

                            // The pattern only matches a DWORD stored as int. A SystemComponent
                            // value of 1 drops the entry only when it has no UninstallString, so
                            // flagged components that can still be removed are listed.
                            if (subKey.GetValue("SystemComponent") is int sysComp && sysComp == 1)
                            {
                                // System component - UninstallString yoksa atla
                                var uninstallStr = subKey.GetValue("UninstallString")?.ToString() ?? "";
                                if (string.IsNullOrEmpty(uninstallStr)) continue;
                            }

                            var uninstallString = subKey.GetValue("UninstallString")?.ToString() ?? "";
                            var quietUninstall = subKey.GetValue("QuietUninstallString")?.ToString() ?? "";

                            // Ayni isimde birden fazla kayit varsa ilkini al
                            if (!apps.ContainsKey(displayName))
                            {
                                // The quiet uninstall command is used when present. EstimatedSize
                                // is 0 unless stored as an int. RegistryKey keeps the subkey name,
                                // which the ProductCode check compares against.
                                apps[displayName] = new InstalledAppInfo
                                {
                                    Name = displayName,
                                    Version = subKey.GetValue("DisplayVersion")?.ToString() ?? "",
                                    Publisher = subKey.GetValue("Publisher")?.ToString() ?? "",
                                    InstallDate = subKey.GetValue("InstallDate")?.ToString() ?? "",
                                    InstallLocation = subKey.GetValue("InstallLocation")?.ToString() ?? "",
                                    UninstallString = string.IsNullOrEmpty(quietUninstall) ? uninstallString : quietUninstall,
                                    EstimatedSize = subKey.GetValue("EstimatedSize") is int size ? size : 0,
                                    RegistryKey = subKeyName
                                };
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        // WMI yedegi - registry'de bulunmayanlari Win32_InstalledWin32Program'dan ekle
        try
        {
            // WMI runs after the registry scan, so it can only add names the registry did not
            // supply. Its rows fill only name, version and vendor. Any WMI failure leaves the
            // registry results as they are.
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name, Version, Vendor FROM Win32_InstalledWin32Program");
            using var results = searcher.Get();
            foreach (System.Management.ManagementObject row in results)
            {
                using (row)
                {
                    var name = row["Name"]?.ToString();
                    if (string.IsNullOrWhiteSpace(name) || apps.ContainsKey(name)) continue;

                    apps[name] = new InstalledAppInfo
                    {
                        Name = name,
                        Version = row["Version"]?.ToString() ?? "",
                        Publisher = row["Vendor"]?.ToString() ?? ""
                    };
                }
            }
        }
        catch { }

        // Sorting uses the default culture-aware string comparer on the display name.
        return apps.Values.OrderBy(a => a.Name).ToList();
    }

    /// <summary>
    /// Belirli bir yazilimin kurulu olup olmadigini kontrol et.
    /// </summary>
    public bool IsAlreadyInstalled(string detectionType, string detectionValue, string? detectionVersion)
    {
        // An empty or whitespace value gives false for every detection type, before the switch is
        // reached.
        if (string.IsNullOrWhiteSpace(detectionValue)) return false;

        switch (detectionType)
        {
            case "Name":
                var apps = GetInstalledApps();
                var match = MatchByName(apps, detectionValue);
                if (match == null) return false;
                // Version kontrolu yapilacaksa kurulu surum min. surumden buyuk/esitse kurulu sayilir
                if (!string.IsNullOrEmpty(detectionVersion))
                    return CompareVersion(match.Version, detectionVersion) >= 0;
                return true;

            case "File":
                // Without a minimum version, existence is enough. With one, FileVersion is tried
                // before ProductVersion. If both are null, the empty string makes CompareVersion
                // return -1, so the check fails.
                if (!File.Exists(detectionValue)) return false;
                if (!string.IsNullOrEmpty(detectionVersion))
                {
                    try
                    {
                        var info = FileVersionInfo.GetVersionInfo(detectionValue);
                        var version = info.FileVersion ?? info.ProductVersion ?? "";
                        return CompareVersion(version, detectionVersion) >= 0;
                    }
                    catch { return true; } // Version okuyamadiysa varlik kontrolu yeterli
                }
                return true;

            case "Registry":
                // Only HKLM is consulted; CheckRegistry accepts the path with or without a hive
                // prefix.
                return CheckRegistry(detectionValue);

            case "ProductCode":
                // Compares the value with each Uninstall subkey name, ignoring case. Entries that
                // came only from WMI have an empty RegistryKey and never match.
                return GetInstalledApps().Any(a =>
                    a.RegistryKey.Equals(detectionValue, StringComparison.OrdinalIgnoreCase));

            // The switch compares exactly, so a known type written in different case also lands
            // here and reports false.
            default:
                return false;
        }
    }

    /// <summary>
    /// Ad eslestirme: once tam eslesme, sonra icinde gecen, en son keyword kontrolu.
    /// </summary>
    private static InstalledAppInfo? MatchByName(List<InstalledAppInfo> apps, string searchName)
    {
        // 1. Tam eslesme (En iyi eslesme)
        var exactMatch = apps.FirstOrDefault(a =>
            a.Name.Equals(searchName, StringComparison.OrdinalIgnoreCase));
        if (exactMatch != null) return exactMatch;

        // 2. Icinde gecme (ilk eslesen)
        var contains = apps.FirstOrDefault(a =>
            a.Name.Contains(searchName, StringComparison.OrdinalIgnoreCase)
            || StartsWithWholeName(searchName, a.Name));
        // Takes the first app in name order whose name contains the search text, or whose whole
        // name begins the search text. Example: search "Notepad++ 8.6" matches installed
        // "Notepad++", because the character after it is a space.
        if (contains != null) return contains;

        // 3. Keyword eslesme - kisa, sayisal ve anlamsiz kelimeler atilir, en fazla eslesen secilir
        var keywords = searchName.Split([' ', '-', '_', '.', '(', ')'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 2 && !w.All(char.IsDigit) && !NoiseWords.Contains(w))
            .ToList();

        // Example: "Foo Setup x64 2.1" splits into Foo, Setup, x64, 2 and 1. Setup and x64 are
        // noise words, while 2 and 1 are too short and all digits, leaving only Foo. If every word
        // is dropped there is nothing to score.
        if (keywords.Count == 0) return null;

        // Each app scores the number of keywords its name contains. The strict greater-than keeps
        // the earliest app in name order on a tie, and a best score of 0 yields null.
        InstalledAppInfo? bestMatch = null;
        var bestScore = 0;

        foreach (var app in apps)
        {
            var score = keywords.Count(kw => app.Name.Contains(kw, StringComparison.OrdinalIgnoreCase));
            if (score > bestScore)
            {
                bestScore = score;
                bestMatch = app;
            }
        }

        return bestScore > 0 ? bestMatch : null;
    }

    /// <summary>
    /// True when text starts with all of name and the following character, if any, is not a letter
    /// or digit. So "GitHub Desktop" does not start with the whole name "Git", but "Git 2.43" does.
    /// An empty name never matches.
    /// </summary>
    private static bool StartsWithWholeName(string text, string name) =>
        name.Length > 0
        && text.StartsWith(name, StringComparison.OrdinalIgnoreCase)
        && (text.Length == name.Length || !char.IsLetterOrDigit(text[name.Length]));

    /// <summary>
    /// Removes "HKLM\" and "HKEY_LOCAL_MACHINE\" wherever they appear, with case-sensitive
    /// replacement, then reports whether the rest opens as a subkey of HKLM. Any exception counts
    /// as absent.
    /// </summary>
    private static bool CheckRegistry(string path)
    {
        try
        {
            // HKLM\Software\... gibi formatlari destekle
            path = path.Replace(@"HKLM\", "").Replace(@"HKEY_LOCAL_MACHINE\", "");
            using var key = Registry.LocalMachine.OpenSubKey(path);
            return key != null;
        }
        catch { return false; }
    }

    private static int CompareVersion(string installed, string required)
    {
        // Returns the sign of the first differing dotted part. An empty installed version is
        // always lower. Text after the first space is dropped, non-numeric parts become 0, and the
        // shorter list is padded with zeros. So "2.0" equals "2", and "1.10" is above "1.9".
        if (string.IsNullOrEmpty(installed)) return -1;
        // Ornek: "21.7.0.0 (x64)" -> [21,7,0,0]
        installed = installed.Split(' ')[0].Trim();
        var installedParts = installed.Split('.').Select(s => int.TryParse(s, out var n) ? n : 0).ToArray();
        var requiredParts = required.Split('.').Select(s => int.TryParse(s, out var n) ? n : 0).ToArray();

        for (int i = 0; i < Math.Max(installedParts.Length, requiredParts.Length); i++)
        {
            var a = i < installedParts.Length ? installedParts[i] : 0;
            var b = i < requiredParts.Length ? requiredParts[i] : 0;
            if (a != b) return a.CompareTo(b);
        }
        return 0;
    }
}

/// <summary>
/// Kurulu uygulama bilgisi.
/// </summary>
public sealed class InstalledAppInfo
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string InstallDate { get; set; } = "";
    public string InstallLocation { get; set; } = "";
    public string UninstallString { get; set; } = "";
    /// <summary>
    /// Name of the Uninstall subkey the entry was read from; empty for entries added from WMI.
    /// </summary>
    public string RegistryKey { get; set; } = "";
    /// <summary>
    /// Registry EstimatedSize value, or 0 when absent, not stored as an int, or from WMI.
    /// </summary>
    public int EstimatedSize { get; set; }
}
