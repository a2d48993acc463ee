/*
 * Lists startup entries from the HKLM and HKCU Run and RunOnce keys, from each key's
 * AutorunsDisabled subkey, and from the per-user and common Startup folders, and returns them as
 * StartupItemInfo records. Each registry record stores a RegistryPath made of the hive label, the
 * key path and the value name. SetStartupItemEnabled splits that path again to find the value, and
 * it refuses folder records, which carry a "FOLDER|" prefix. Enabling or disabling an entry moves
 * its value between the key and its AutorunsDisabled subkey through MoveRegistryValue. Errors come
 * back as result strings, not as exceptions.
 */
using Microsoft.Win32;
using MerkezKontrol.Shared;
using MerkezKontrol.Shared.Models;

namespace MerkezKontrol.Agent.Services;

/// <summary>
/// Gelişmiş Başlangıç özelliği (Autoruns tarzı): HKLM/HKCU Run+RunOnce (aktif ve devre dışı)
/// + Startup klasörleri. Değiştirmeden okur; devre dışı bırakma öğeyi YOK ETMEZ, Autoruns gibi
/// "<anahtar>\AutorunsDisabled" altına taşır — geri alınabilir.
/// </summary>
public static class StartupItemService
{
    // Taranan kaynaklar: (kök, alt yol, kullanıcı)
    private static readonly (RegistryKey Kok, string Yol, string Kullanici)[] RunKeys =
    {
        (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",     "Tüm Kullanıcılar"),
        (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "Tüm Kullanıcılar (RunOnce)"),
        (Registry.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",     "Geçerli Kullanıcı"),
        (Registry.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "Geçerli Kullanıcı (RunOnce)"),
    };

    /// <summary>
    /// Appended to a Run or RunOnce path to name the subkey that holds disabled values.
    /// SetStartupItemEnabled decides whether an entry is enabled only by whether this text appears
    /// in its parent path.
    /// </summary>
    private const string DisabledSuffix = @"\AutorunsDisabled";

    public static List<StartupItemInfo> GetStartupItems()
    {
        var items = new List<StartupItemInfo>();

        // Each source is read twice, first the key itself and then its AutorunsDisabled subkey, so
        // an entry's IsEnabled depends only on which of the two keys holds it.
        foreach (var (kok, yol, kul) in RunKeys)
        {
            ReadKey(kok, yol, kul, true, items);                         // aktif
            ReadKey(kok, yol + DisabledSuffix, kul, false, items);        // devre dışı (alt anahtar)
        }

        ReadStartupFolders(items);
        return items;
    }

    /// <summary>
    /// Adds one record per named value. A missing key adds nothing. Any exception, such as access
    /// being denied, ends reading of that key without an error, and records added before it stay in
    /// the list.
    /// </summary>
    private static void ReadKey(RegistryKey hive, string path, string user, bool enabled, List<StartupItemInfo> items)
    {
        try
        {
            using var key = hive.OpenSubKey(path);
            if (key == null) return;
            foreach (var valueName in key.GetValueNames())
            {
                // Skips the key's default value, whose name is empty, and any whitespace-only
                // names.
                if (string.IsNullOrWhiteSpace(valueName)) continue;
                // Non-string data is turned into text with ToString, and missing data becomes an
                // empty string.
                var val = key.GetValue(valueName)?.ToString() ?? "";
                // The hive label can only be HKLM or HKCU because RunKeys uses only those two
                // roots. An example RegistryPath is
                // "HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run\AutorunsDisabled\Tool",
                // which is the format SetStartupItemEnabled parses back.
                items.Add(new StartupItemInfo
                {
                    Name = valueName,
                    Command = val,
                    Location = (hive == Registry.LocalMachine ? "HKLM" : "HKCU") + @"\" + path,
                    User = user,
                    IsEnabled = enabled,
                    RegistryPath = $@"{(hive == Registry.LocalMachine ? "HKLM" : "HKCU")}\{path}\{valueName}"
                });
            }
        }
        catch { /* erişilemeyen anahtar — atla */ }
    }

    private static void ReadStartupFolders(List<StartupItemInfo> items)
    {
        var folders = new[]
        {
            (Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Geçerli Kullanıcı (Startup)"),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Tüm Kullanıcılar (Startup)")
        };

        foreach (var (dir, user) in folders)
        {
            if (!Directory.Exists(dir)) continue;
            // Only files directly inside the folder are listed, of any type, and subfolders are
            // not searched.
            foreach (var f in Directory.GetFiles(dir))
            {
                var name = Path.GetFileNameWithoutExtension(f);
                items.Add(new StartupItemInfo
                {
                    Name = name,
                    Command = f, // tam yol
                    Location = dir,
                    User = user,
                    IsEnabled = true, // Startup klasörü öğeleri silmek gerektirdiği için "devre dışı" yok
                    RegistryPath = "FOLDER|" + f
                });
            }
        }
    }

    /// <summary>Bir başlangıç öğesini etkinleştir/devre dışı bırak. RegistryPath formatı: "HKLM\yol\değerAdı" veya "HKCU\...".
    /// Devre dışı bırakma: öğe taşınır (Run → Run\AutorunsDisabled), silinmez.</summary>
    public static string SetStartupItemEnabled(string registryPath, bool enabled)
    {
        try
        {
            if (registryPath.StartsWith("FOLDER|"))
                return "Startup klasörü öğeleri bu şekilde devre dışı bırakılamaz. Dosyayı silin veya taşıyın.";

            // Splits at the first backslash only. For example, "HKLM\SOFTWARE\...\Run\App" gives
            // "HKLM" and "SOFTWARE\...\Run\App".
            var parts = registryPath.Split('\\', 2);
            if (parts.Length < 2) return "Geçersiz kayıt defteri yolu";
            var hiveStr = parts[0];
            var fullPath = parts[1];
            // Any label other than "HKLM" is treated as HKCU.
            var hive = hiveStr == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
            // The last backslash separates the key path from the value name. In the example this
            // gives "SOFTWARE\...\Run" and "App".
            var lastSep = fullPath.LastIndexOf('\\');
            if (lastSep < 0) return "Geçersiz kayıt defteri yolu";
            var parentPath = fullPath[..lastSep];
            var valueName = fullPath[(lastSep + 1)..];

            if (enabled)
            {
                if (!parentPath.Contains(DisabledSuffix))
                    return "Zaten aktif";
                // Removes the suffix wherever it appears, so "...\Run\AutorunsDisabled" becomes
                // "...\Run".
                var originalPath = parentPath.Replace(DisabledSuffix, "");
                return MoveRegistryValue(hive, parentPath, originalPath, valueName);
            }
            else
            {
                if (parentPath.Contains(DisabledSuffix))
                    return "Zaten devre dışı";
                // Disabling moves the value one level down, into the AutorunsDisabled subkey of
                // its current key.
                var destPath = parentPath + DisabledSuffix;
                return MoveRegistryValue(hive, parentPath, destPath, valueName);
            }
        }
        catch (Exception ex) { return "Hata: " + HataCevirici.Turkce(ex); }
    }

    /// <summary>Bir registry değerini kaynak anahtardan hedef alt anahtara taşır ve kaynaktan siler.</summary>
    private static string MoveRegistryValue(RegistryKey hive, string sourcePath, string destPath, string valueName)
    {
        // The source is opened writable because the value is deleted from it after it is copied.
        using var src = hive.OpenSubKey(sourcePath, true);
        if (src == null) return "Kaynak anahtar bulunamadı";

        var data = src.GetValue(valueName);
        // The registry type is kept so the moved value has the same kind as before, for example an
        // expandable string stays expandable.
        var kind = src.GetValueKind(valueName);
        if (data == null) return "Değer bulunamadı";

        // Opens the destination key, creating it if it does not exist yet, such as the first time
        // a value from this key is disabled.
        using var dst = hive.CreateSubKey(destPath, true);
        dst.SetValue(valueName, data, kind);
        // The value is deleted only after SetValue has written it to the destination, so a failed
        // write leaves the original in place.
        src.DeleteValue(valueName);
        return "OK";
    }
}
