/*
 * Works out which interactive user a process running as SYSTEM should act for, and gives that
 * user's SID, profile folder, desktop registry key and impersonated execution. Everything rests on
 * Jeton: it takes the WTS token of the process's own session when that session is not 0, and
 * otherwise the token of the active console session. Sid and OlarakCalistir each fetch a new token
 * per call and close it themselves, so their results follow whichever session is active at that
 * moment. MasaustuAnahtari builds on Sid, so it works only while that user's hive is loaded under
 * HKEY_USERS.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace MerkezKontrol.Agent.Services.Masaustu;

/// <summary>
/// Duvar kağıdının uygulanacağı kullanıcı oturumu. Ajan SYSTEM olarak çalıştığı için SystemParametersInfo
/// onun oturumuna (Session 0) uygulanırdı; kullanıcı hiçbir şey görmezdi. Etkin kullanıcı jetonuyla
/// kimliğe bürünülerek çağrılırsa SPI_SETDESKWALLPAPER o kullanıcının ayarlarına uygulanır.
/// </summary>
public static class OturumKullanicisi
{
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr pMemory);

    /// <summary>
    /// Sequential layout matching the native session record; OturumAcanVar uses Marshal.SizeOf of
    /// this struct as the stride when walking the array, so its field order and types must stay as
    /// they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTS_SESSION_INFO
    {
        public uint SessionId;
        [MarshalAs(UnmanagedType.LPWStr)] public string? WinStationName;
        public int State;
    }

    /// <summary>Ajan SYSTEM (oturum dışı) olarak mı çalışıyor.</summary>
    public static bool SistemHesabi
    {
        get
        {
            // A failed identity query counts as not SYSTEM, so callers fall back to HKCU and the
            // current process user.
            try { return WindowsIdentity.GetCurrent().IsSystem; }
            catch { return false; }
        }
    }

    /// <summary>O an içinde çalışılan kullanıcı hesabının (etkin jeton) SID'i; belirlenemezse null.</summary>
    public static string? Sid()
    {
        try
        {
            if (!SistemHesabi)
            {
                return WindowsIdentity.GetCurrent().User?.Value;
            }
            // No token is cached: each call opens one and closes it in the finally below.
            var jeton = Jeton();
            if (jeton == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                using var kimlik = new WindowsIdentity(jeton);
                return kimlik.User?.Value;
            }
            finally
            {
                CloseHandle(jeton);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>SID'in profil klasörü (HKLM ProfileList'ten), yoksa null.</summary>
    public static string? ProfilYolu(string sid)
    {
        try
        {
            using var anahtar = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid);
            var yol = anahtar?.GetValue("ProfileImagePath") as string;
            // ProfileImagePath may hold environment variables, such as a system drive variable, so
            // it is expanded before use as a folder.
            return string.IsNullOrWhiteSpace(yol) ? null : Environment.ExpandEnvironmentVariables(yol);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Etkin kullanıcının masaüstü ayarları anahtarı (HKCU\Control Panel\Desktop karşılığı).</summary>
    public static RegistryKey? MasaustuAnahtari(bool yazilabilir)
    {
        try
        {
            if (!SistemHesabi)
            {
                return Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", yazilabilir);
            }
            var sid = Sid();
            // Under SYSTEM, HKCU would be SYSTEM's own hive, so the user's branch is opened
            // through HKEY_USERS\<sid>; OpenSubKey returns null when that path is absent, for
            // example when the hive is not loaded.
            return sid == null ? null : Registry.Users.OpenSubKey(sid + @"\Control Panel\Desktop", yazilabilir);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>İşi, SYSTEM olarak çalışılıyorsa etkin kullanıcının jetonuyla kimliğe bürünerek çalıştırır;
    /// jeton alınamazsa doğrudan çalıştırır ve false döner.</summary>
    public static bool OlarakCalistir(Action is_)
    {
        if (!SistemHesabi)
        {
            is_();
            return true;
        }
        var jeton = Jeton();
        if (jeton == IntPtr.Zero)
        {
            // Without a token the action still runs, but as SYSTEM, and false reports that it ran
            // without impersonation.
            is_();
            return false;
        }
        try
        {
            using var kimlik = new WindowsIdentity(jeton);
            // RunImpersonated reverts to the service identity once the action returns.
            WindowsIdentity.RunImpersonated(kimlik.AccessToken, is_);
            return true;
        }
        catch
        {
            is_();
            return false;
        }
        finally
        {
            CloseHandle(jeton);
        }
    }

    /// <summary>En az bir kullanıcı oturumu açık mı (belirlenebildi mi).</summary>
    public static bool OturumAcanVar()
    {
        var listeHandle = IntPtr.Zero;
        try
        {
            // IntPtr.Zero selects the local server; reserved must be 0 and version 1.
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out listeHandle, out var sayi))
            {
                return false;
            }
            var boyut = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < sayi; i++)
            {
                // The i-th record is read at base + i × struct size.
                var oturum = Marshal.PtrToStructure<WTS_SESSION_INFO>(listeHandle + i * boyut);
                // Session 0 holds services and never has an interactive user. A successful
                // WTSQueryUserToken only serves as proof of a logged-on user, so the token is
                // closed immediately.
                if (oturum.SessionId != 0 && WTSQueryUserToken(oturum.SessionId, out var jeton))
                {
                    CloseHandle(jeton);
                    return true;
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (listeHandle != IntPtr.Zero)
            {
                // The enumeration buffer is freed on every exit path, including early returns and
                // exceptions.
                WTSFreeMemory(listeHandle);
            }
        }
    }

    /// <summary>Etkin kullanıcı jetonu: ajan bir kullanıcı oturumunda çalışıyorsa o oturumun jetonu;
    /// SYSTEM aşamasında (oturum 0) konsoldaki kullanıcının. Çağıran kapatır.</summary>
    private static IntPtr Jeton()
    {
        try
        {
            var guncelOturum = (uint)Process.GetCurrentProcess().SessionId;
            if (guncelOturum != 0 && WTSQueryUserToken(guncelOturum, out var benimki))
            {
                return benimki;
            }
            var konsol = WTSGetActiveConsoleSessionId();
            // MaxValue means no console session is attached, 0 is the services session, and the
            // current session was already tried above. For example, an agent in session 0 with a
            // console user in session 1 gets session 1's token.
            if (konsol == uint.MaxValue || konsol == 0 || konsol == guncelOturum)
            {
                return IntPtr.Zero;
            }
            return WTSQueryUserToken(konsol, out var jeton) ? jeton : IntPtr.Zero;
        }
        catch
        {
            return IntPtr.Zero;
        }
    }
}
