/*
 * Deletes a local Windows user profile, meaning its folder and its ProfileList registry entry, and
 * returns a success flag with a Turkish message instead of throwing. DeleteProfile first checks
 * the SID and path with ProfilYoluGecerliMi. It then refuses if the profile belongs to the
 * process's own account or to a user that "query user" lists as signed in. After that it measures
 * the folder, takes ownership, grants SYSTEM full access and removes the folder through RunCmd,
 * and deletes the registry key only if the folder is gone. ProfilYoluGecerliMi returns null on
 * success or an error message, and DeleteProfile passes that message back unchanged.
 */
using Microsoft.Win32;

namespace MerkezKontrol.Agent.Services;

public sealed class UserProfileCleanupService
{
    /// <summary>
    /// Every failure comes back as (false, message). Exceptions that are not caught inside are
    /// turned into a translated message by the outer catch.
    /// </summary>
    public (bool Success, string Message) DeleteProfile(string sid, string profilePath)
    {
        try
        {
            if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(profilePath))
                return (false, "SID veya profil yolu boş");

            // Guvenlik: profil yolu ve SID makinedeki kayitli profille dogrulanir,
            // serbest dosya silinmez
            var yolHatasi = ProfilYoluGecerliMi(sid, profilePath);
            // This check must run before anything touches the disk, because profilePath is later
            // placed inside cmd.exe command lines.
            if (yolHatasi != null)
                return (false, yolHatasi);

            // Aktif kullanıcının profilini silmeyi engelle
            var currentUser = Environment.UserName;
            // The active-user and signed-in checks compare the folder's last path segment and the
            // account name resolved from the SID against account names.
            var profileFolderName = Path.GetFileName(profilePath);
            var accountName = profileFolderName;
            try
            {
                accountName = new System.Security.Principal.SecurityIdentifier(sid)
                    .Translate(typeof(System.Security.Principal.NTAccount)).Value.Split('\\').Last();
            }
            catch { }
            // Environment.UserName is the account this process runs under, so this only blocks
            // deleting that account's own profile.
            if (string.Equals(currentUser, profileFolderName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(currentUser, accountName, StringComparison.OrdinalIgnoreCase))
                return (false, "Aktif kullanıcının profili silinemez");

            // Kullanıcı oturumda mı kontrol et
            if (IsUserLoggedIn(profileFolderName) || IsUserLoggedIn(accountName))
                return (false, $"{profileFolderName} kullanıcısının aktif oturumu var, profil silinemez");

            // Boyut hesapla
            long sizeMb = 0;
            // A missing folder skips the size count and the deletion steps but still removes the
            // registry entry, and the reported size is 0 MB.
            if (Directory.Exists(profilePath))
            {
                try
                {
                    var di = new DirectoryInfo(profilePath);
                    // Integer division truncates the size, so a 1.9 MB profile is reported as 1
                    // MB. Unreadable entries are skipped rather than making the count fail.
                    sizeMb = di.EnumerateFiles("*", new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true
                    }).Sum(f => f.Length) / (1024 * 1024);
                }
                catch { }

                // rd /s /q, NTFS ACL ile kilitlenmis klasorlerde Access denied ile
                // silemiyor. takeown + icacls ile SYSTEM sahipligi alinarak
                // kilit acilir, sonra rd calisir.
                RunCmd($"takeown /F \"{profilePath}\" /R /D Y");
                // The output of takeown and icacls is discarded. Only the output of rd is kept,
                // for use in the failure message.
                RunCmd($"icacls \"{profilePath}\" /grant SYSTEM:(F) /T /C /Q");
                var deleteOutput = RunCmd($"rd /s /q \"{profilePath}\"");

                // Disk'te hala varsa hata don
                if (Directory.Exists(profilePath))
                {
                    // The folder still exists, so the profile is reported as failed and the
                    // registry entry is kept. The message counts the files left or falls back to
                    // rd's output.
                    try
                    {
                        var remaining = new DirectoryInfo(profilePath).EnumerateFiles("*", new EnumerationOptions
                        {
                            RecurseSubdirectories = true,
                            IgnoreInaccessible = true
                        }).Count();
                        return (false, $"Profil klasörü tamamen silinemedi, {remaining} dosya kaldı. {deleteOutput}");
                    }
                    catch
                    {
                        return (false, $"Profil klasörü tamamen silinemedi. {deleteOutput}");
                    }
                }
            }

            // Registry'den profil kaydi sil
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", writable: true);
                // A missing key is not treated as an error, and any registry failure is ignored
                // once the folder is already gone.
                key?.DeleteSubKeyTree(sid, throwOnMissingSubKey: false);
            }
            catch { }

            return (true, $"{profileFolderName} profili silindi, {sizeMb} MB boşaltıldı");
        }
        catch (Exception ex)
        {
            return (false, "Profil silme hatası: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex));
        }
    }

    /// <summary>
    /// Returns null only when the path has no cmd.exe special characters, matches the SID's
    /// registered ProfileImagePath and lies strictly below the profiles root folder.
    /// </summary>
    private static string? ProfilYoluGecerliMi(string sid, string profilePath)
    {
        // These characters could end or extend the quoted argument in the cmd.exe commands built
        // from this path.
        if (profilePath.IndexOfAny(['"', '&', '|', '^', '<', '>', '%', '\n', '\r']) >= 0)
            return "Profil yolunda gecersiz karakter var";

        string tamYol;
        try
        {
            tamYol = Path.GetFullPath(profilePath).TrimEnd(Path.DirectorySeparatorChar);
        }
        catch
        {
            return "Profil yolu cozulemedi";
        }

        // Kayitli profil yolu ile eslesmeli
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{sid}");
            var kayitli = key?.GetValue("ProfileImagePath") as string;
            if (string.IsNullOrEmpty(kayitli))
                return "Bu SID icin kayitli profil bulunamadi";
            // Registered paths can contain environment variables, so they are expanded before the
            // comparison.
            var kayitliTam = Path.GetFullPath(Environment.ExpandEnvironmentVariables(kayitli)).TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(kayitliTam, tamYol, StringComparison.OrdinalIgnoreCase))
                return "Profil yolu kayitli yol ile uyusmuyor";
        }
        catch (Exception ex)
        {
            return "Profil dogrulanamadi: " + MerkezKontrol.Shared.HataCevirici.Turkce(ex);
        }

        // Kullanici profilleri klasorunun ALTINDA olmali
        var kokKey = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
        // If the ProfilesDirectory value is missing, C:\Users is used. This lookup is outside a
        // try, so an exception here goes to DeleteProfile's outer catch.
        var kokRaw = kokKey?.GetValue("ProfilesDirectory") as string ?? @"C:\Users";
        var kok = Path.GetFullPath(Environment.ExpandEnvironmentVariables(kokRaw))
            .TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(tamYol, kok, StringComparison.OrdinalIgnoreCase))
            return "Yol kullanici profilleri klasorunun altinda degil";
        // Appending the separator stops a sibling such as C:\UsersOld\x from matching the root
        // C:\Users. The check above rejects the root itself.
        if (!tamYol.StartsWith(kok + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return "Yol kullanici profilleri klasorunun altinda degil";

        return null;
    }

    /// <summary>
    /// Runs a command through cmd.exe /c without a window. It returns the trimmed standard error if
    /// anything was written there, otherwise the trimmed standard output, or a translated exception
    /// message.
    /// </summary>
    private static string RunCmd(string arguments)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c " + arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return "";
            // Standard error is read asynchronously while standard output is read synchronously,
            // so neither pipe can fill up and block the child process.
            var errorTask = proc.StandardError.ReadToEndAsync();
            var output = proc.StandardOutput.ReadToEnd();
            var error = errorTask.Result;
            // Both streams have already been read to the end at this point, so this wait only
            // bounds the time until the process actually exits.
            proc.WaitForExit(60000);
            return string.IsNullOrEmpty(error) ? output.Trim() : error.Trim();
        }
        catch (Exception ex)
        {
            return MerkezKontrol.Shared.HataCevirici.Turkce(ex);
        }
    }

    /// <summary>
    /// Returns true if any line of "query user" output starts with the given name. If the command
    /// fails or cannot start, the result is false, which does not block the deletion.
    /// </summary>
    private static bool IsUserLoggedIn(string userName)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("query", "user")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return false;
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(5000);

            // The first column of each line (without the current-session marker) must equal the name.
            return output.Split('\n').Any(line =>
            {
                // A null separator splits on whitespace. For example, ">admin  console  1  Active"
                // gives "admin" as the first token.
                var parts = line.Trim().TrimStart('>').Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                return parts.Length > 0 && string.Equals(parts[0], userName, StringComparison.OrdinalIgnoreCase);
            });
        }
        catch { return false; }
    }
}
